/*
 * Holds one RSA public key as a constant string in RSAKeyValue XML form, with its modulus and
 * exponent in Base64.
 */
namespace App.Security
{
    internal static class RsaKeys
    {
        /// <summary>
        /// Only the modulus and exponent are present, so loading it gives a public-only key that
        /// can encrypt or verify.
        /// </summary>
        internal const string PublicKeyXml = "<RSAKeyValue><Modulus>znN9lq7CgDXRl+uhUlchsVSkXdu/WmAeq6RA5aLQszFnqMkImfEd/3vTQTMbol4S1mVmtZX16Ihs8O4EzmP4k5n7FgE/ykQoHNFbyoQ4oGUDSVm+HGvR6pTRyOfWOvprOXW9EBxP3NBzgJTzqSaeTbYrF7YlECICqnWyX1aikd3GdE9cjbi+vzgmkrHup4WlVUP/vfEp8kKB+wZWhCHW7h119Rc7Z0n+bRtRqaOPLNM8fZytpRD5uADtHK5+UcnqvXGk4a2XQGEsd5gvSO9oY9tyZB1V8WyNuMhVClk+oyTXLyRHQWlWQ/SG0lsGvikxZ1pCYzk6Z2fqzwQBhf/YNQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
