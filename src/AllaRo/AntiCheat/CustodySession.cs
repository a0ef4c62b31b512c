/*
 * Runs a one-shot key exchange with a session server. Create draws a random 32-byte nonce and
 * generates a fresh 2048-bit RSA key. It packs the nonce, the SHA-256 of the key's modulus and the
 * session token into a request, and encrypts that with the server's RSA key under OAEP-SHA256.
 * Server replies are pipe-separated lines, each signed over a context string plus the session
 * token, bind tag, public key and encrypted request, which ties every reply to this session.
 * VerifyServerPolicy reads a signed allow/exclude decision. UnwrapKey, callable once, unwraps a
 * signed 32-byte key with the ephemeral private key and then destroys that key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AntiCheat
{
    internal sealed class CustodySession : IDisposable {
        /// <summary>
        /// Dispose sets this to null; once null, UnwrapKey refuses to run.
        /// </summary>
        private RSACng ephemeralKey;
        internal string PublicKeyBase64 { get; private set; }
        internal string EncryptedGrantBase64 { get; private set; }
        internal string Nonce { get; private set; }

    /// <summary>
    /// 256 bytes is the length of a 2048-bit modulus, and also of every signature and wrapped key
    /// handled here.
    /// </summary>
    private const int ModulusLength = 256;
    private const int KeyLength = 32;
    /// <summary>
    /// The session token is 48 lowercase hex characters and the bind tag 16, as IsLowerHex checks
    /// in Create.
    /// </summary>
    private const int SessionTokenLength = 48;
    private const int BindTagLength = 16;
    private static readonly byte[] RequestMagic = Encoding.ASCII.GetBytes("MZKV1");
    private static readonly byte[] GrantMagic = Encoding.ASCII.GetBytes("MZKJ1");
    /// <summary>
    /// Big-endian bytes of the public exponent 65537.
    /// </summary>
    private static readonly byte[] RsaExponent = new byte[] { 1, 0, 1 };
    private const string BindContext = "garleren.host-bind.v1";
    private const string CaptureContext = "garleren.host-capture.v1";
    private readonly string sessionToken;
    private readonly string bindTag;
    /// <summary>
    /// This is set at the very start of UnwrapKey, so even a failed attempt uses up the session.
    /// </summary>
    private bool exchanged;

    private CustodySession(string sessionToken, string bindTag, RSACng ephemeralKey, string publicKeyBase64, string encryptedGrantBase64, string nonce) {
        this.sessionToken = sessionToken; this.bindTag = bindTag; this.ephemeralKey = ephemeralKey; PublicKeyBase64 = publicKeyBase64; EncryptedGrantBase64 = encryptedGrantBase64; Nonce = nonce;
    }

    internal static CustodySession Create(string sessionToken, string bindTag) {
        if (!CustodySession.IsLowerHex(sessionToken, SessionTokenLength) || !CustodySession.IsLowerHex(bindTag, BindTagLength)) {
            throw new InvalidDataException("Custody session identity is invalid.");
        }
        byte[] nonce = new byte[KeyLength];
        byte[] request = null;
        byte[] modulusHash = null;
        RSACng rsacng = null;
        try {
            using (RNGCryptoServiceProvider rngcryptoServiceProvider = new RNGCryptoServiceProvider()) {
                rngcryptoServiceProvider.GetBytes(nonce);
            }
            rsacng = new RSACng(2048);
            byte[] modulus = rsacng.ExportParameters(false).Modulus;
            // A set top bit shows the modulus really fills 256 bytes, with no leading zero byte.
            if (modulus == null || modulus.Length != ModulusLength || (modulus[0] & 128) == 0) {
                throw new CryptographicException("Ephemeral key is invalid.");
            }
            using (SHA256 sha = SHA256.Create()) {
                modulusHash = sha.ComputeHash(modulus);
            }
            // The request layout is magic (5) + nonce (32) + modulus hash (32) + token (48), 117
            // bytes in all.
            request = new byte[RequestMagic.Length + KeyLength + KeyLength + SessionTokenLength];
            Buffer.BlockCopy(RequestMagic, 0, request, 0, RequestMagic.Length);
            Buffer.BlockCopy(nonce, 0, request, RequestMagic.Length, KeyLength);
            Buffer.BlockCopy(modulusHash, 0, request, RequestMagic.Length + KeyLength, KeyLength);
            // The token is hex, so ASCII gives exactly one byte per character.
            Encoding.ASCII.GetBytes(sessionToken, 0, SessionTokenLength, request, RequestMagic.Length + KeyLength + KeyLength);
            byte[] encrypted;
            using (RSACng serverKey = CustodySession.ImportServerKey(string.Empty)) {
                encrypted = serverKey.Encrypt(request, RSAEncryptionPadding.OaepSHA256);
            }
            // The session now owns the RSA key; clearing the local stops the finally block from
            // disposing it.
            CustodySession session = new CustodySession(sessionToken, bindTag, rsacng, Convert.ToBase64String(modulus), Convert.ToBase64String(encrypted), CustodySession.ToHex(nonce));
            rsacng = null;
            return session;
        }
        finally {
            // Only the byte buffer is wiped; the hex form of the nonce stays in the Nonce
            // property.
            Array.Clear(nonce, 0, nonce.Length);
            if (request != null) {
                Array.Clear(request, 0, request.Length);
            }
            if (rsacng != null) {
                rsacng.Dispose();
            }
        }
    }

    /// <summary>
    /// Returns true only for a well-formed, correctly signed "allow". A correctly signed "exclude"
    /// also returns false, and any exception is turned into false.
    /// </summary>
    internal bool VerifyServerPolicy(string line) {
        try {
            if (line == null || line.Length > 512) {
                return false;
            }
            // The expected fields are status, decision and base64 signature.
            string[] fields = line.Split(new char[] { '|' });
            if (fields.Length != 3 || !string.Equals(fields[0], "OK", StringComparison.Ordinal)) {
                return false;
            }
            if (!string.Equals(fields[1], "allow", StringComparison.Ordinal) && !string.Equals(fields[1], "exclude", StringComparison.Ordinal)) {
                return false;
            }
            byte[] signature = CustodySession.DecodeExactBase64(fields[2], CustodySession.ModulusLength);
            // The signed message is the capture context and each session value, separated by
            // newlines and ending with the decision word. Changing any of them breaks
            // verification.
            byte[] bytes = Encoding.UTF8.GetBytes(string.Concat(new string[]
            {
                CaptureContext + "\n",
                this.sessionToken,
                "\n",
                this.bindTag,
                "\n",
                this.PublicKeyBase64,
                "\n",
                this.EncryptedGrantBase64,
                "\n",
                fields[1]
            }));
            using (RSACng serverKey = CustodySession.ImportServerKey(string.Empty)) {
                if (!serverKey.VerifyData(bytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) {
                    return false;
                }
            }
            return string.Equals(fields[1], "allow", StringComparison.Ordinal);
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Unwraps the key grant. On success it returns a fresh 32-byte array; on any failure it
    /// throws. Either way the ephemeral key is disposed.
    /// </summary>
    internal byte[] UnwrapKey(string grant) {
        if (this.exchanged || this.ephemeralKey == null) {
            throw new InvalidOperationException("Custody exchange is one-shot.");
        }
        this.exchanged = true;
        byte[] plain = null;
        try {
            if (grant == null || grant.Length > 1024) {
                throw new InvalidDataException("Key grant is invalid.");
            }
            string[] fields = grant.Split(new char[] { '|' });
            if (fields.Length != 3 || !string.Equals(fields[0], "OK", StringComparison.Ordinal)) {
                throw new InvalidDataException("Key grant was refused.");
            }
            // The wrapped key and the signature must each decode to exactly 256 bytes.
            byte[] wrappedKey = CustodySession.DecodeExactBase64(fields[1], CustodySession.ModulusLength);
            byte[] signature = CustodySession.DecodeExactBase64(fields[2], CustodySession.ModulusLength);
            // This message has the same shape as the policy message but starts with the bind
            // context, so grant and policy messages never share signed bytes.
            byte[] bytes = Encoding.UTF8.GetBytes(string.Concat(new string[]
            {
                BindContext + "\n",
                this.sessionToken,
                "\n",
                this.bindTag,
                "\n",
                this.PublicKeyBase64,
                "\n",
                this.EncryptedGrantBase64,
                "\n",
                fields[1]
            }));
            using (RSACng serverKey = CustodySession.ImportServerKey(string.Empty)) {
                if (!serverKey.VerifyData(bytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) {
                    throw new CryptographicException("Key grant signature is invalid.");
                }
            }
            // Decryption happens only after the signature over the wrapped key has been verified.
            plain = this.ephemeralKey.Decrypt(wrappedKey, RSAEncryptionPadding.OaepSHA256);
            // The plaintext must be magic (5) + key (32) + bind tag (16) = 53 bytes.
            if (plain.Length != CustodySession.GrantMagic.Length + CustodySession.KeyLength + CustodySession.BindTagLength) {
                throw new InvalidDataException("Key grant is invalid.");
            }
            int difference = 0;
            for (int i = 0; i < CustodySession.GrantMagic.Length; i++) {
                difference |= plain[i] ^ CustodySession.GrantMagic[i];
            }
            for (int j = 0; j < CustodySession.BindTagLength; j++) {
                // The bind tag is checked character by character against the trailing bytes; its
                // hex characters fit in one byte each.
                difference |= plain[CustodySession.GrantMagic.Length + CustodySession.KeyLength + j] ^ (byte)this.bindTag[j];
            }
            if (difference != 0) {
                throw new InvalidDataException("Key grant is invalid.");
            }
            // The key is copied out so the full plaintext buffer can be wiped in the finally
            // block.
            byte[] key = new byte[CustodySession.KeyLength];
            Buffer.BlockCopy(plain, CustodySession.GrantMagic.Length, key, 0, CustodySession.KeyLength);
            return key;
        } finally {
            if (plain != null) {
                Array.Clear(plain, 0, plain.Length);
            }
            // Disposing here makes every later call throw, whatever this attempt's outcome.
            this.Dispose();
        }
    }

    /// <summary>
    /// Dispose can be called more than once; it deletes the key, then disposes it, and errors from
    /// either step are ignored.
    /// </summary>
    public void Dispose() {
        RSACng rsacng = this.ephemeralKey;
        this.ephemeralKey = null;
        if (rsacng == null) {
            return;
        }
        try {
            rsacng.Key.Delete();
        } catch {
        }
        try {
            rsacng.Dispose();
        } catch {
        }
    }

    /// <summary>
    /// Builds a public-only RSA key from a base64 modulus and the fixed exponent. It rejects a
    /// modulus that is not 256 bytes or has its top bit clear.
    /// </summary>
    private static RSACng ImportServerKey(string modulusBase64) {
        byte[] array = Convert.FromBase64String(modulusBase64);
        if (array.Length != CustodySession.ModulusLength || (array[0] & 128) == 0) {
            throw new CryptographicException("Server key is invalid.");
        }
        RSACng rsacng = new RSACng();
        try {
            rsacng.ImportParameters(new RSAParameters
            {
                Modulus = array,
                Exponent = CustodySession.RsaExponent
            });
            return rsacng;
        } catch {
            rsacng.Dispose();
            throw;
        }
    }

    private static byte[] DecodeExactBase64(string text, int length) {
        // Base64 of n bytes takes (n + 2) / 3 * 4 characters; for 256 bytes that is 258 / 3 * 4 =
        // 344.
        if (text == null || text.Length != (length + 2) / 3 * 4) {
            throw new InvalidDataException("Key grant is invalid.");
        }
        byte[] array;
        try {
            array = Convert.FromBase64String(text);
        } catch (FormatException) {
            throw new InvalidDataException("Key grant is invalid.");
        }
        // Re-encoding must reproduce the text exactly, which rejects non-canonical spellings that
        // decode to the same bytes.
        if (array.Length != length || !string.Equals(Convert.ToBase64String(array), text, StringComparison.Ordinal)) {
            throw new InvalidDataException("Key grant is invalid.");
        }
        return array;
    }

    /// <summary>
    /// Accepts only 0-9 and a-f at exactly the given length; uppercase or null fails.
    /// </summary>
    internal static bool IsLowerHex(string value, int length) {
        if (value == null || value.Length != length) {
            return false;
        }
        for (int i = 0; i < value.Length; i++) {
            char c = value[i];
            if (c < '0' || c > '9') {
                if (c < 'a' || c > 'f') {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Lowercase hex, two characters per byte with the high nibble first; 0x3c becomes "3c".
    /// </summary>
    private static string ToHex(byte[] data) {
        char[] chars = new char[data.Length * 2];
        for (int i = 0; i < data.Length; i++) {
            chars[i * 2] = "0123456789abcdef"[data[i] >> 4];
            chars[i * 2 + 1] = "0123456789abcdef"[data[i] & 15];
        }
        return new string(chars);
    }
    }
}
