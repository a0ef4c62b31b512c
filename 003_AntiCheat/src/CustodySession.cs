using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AntiCheat
{
    internal sealed class CustodySession : IDisposable {
        private RSACng ephemeralKey;
        internal string PublicKeyBase64 { get; private set; }
        internal string EncryptedGrantBase64 { get; private set; }
        internal string Nonce { get; private set; }

    private const int ModulusLength = 256;
    private const int KeyLength = 32;
    private const int SessionTokenLength = 48;
    private const int BindTagLength = 16;
    private static readonly byte[] RequestMagic = Encoding.ASCII.GetBytes("MZKV1");
    private static readonly byte[] GrantMagic = Encoding.ASCII.GetBytes("MZKJ1");
    private static readonly byte[] RsaExponent = new byte[] { 1, 0, 1 };
    private const string BindContext = "garleren.host-bind.v1";
    private const string CaptureContext = "garleren.host-capture.v1";
    private readonly string sessionToken;
    private readonly string bindTag;
    private bool exchanged;

    private CustodySession(string sessionToken, string bindTag, RSACng ephemeralKey, string publicKeyBase64, string encryptedGrantBase64, string nonce) {
        this.sessionToken = sessionToken; this.bindTag = bindTag; this.ephemeralKey = ephemeralKey; PublicKeyBase64 = publicKeyBase64; EncryptedGrantBase64 = encryptedGrantBase64; Nonce = nonce;
    }

    internal static CustodySession Create(string sessionToken, string bindTag) {
        if (!CustodySession.IsLowerHex(sessionToken, SessionTokenLength) || !CustodySession.IsLowerHex(bindTag, BindTagLength)) {
            throw new InvalidDataException("Custody session identity is invalid.");
        }
        byte[] array = new byte[KeyLength];
        byte[] array2 = null;
        byte[] array3 = null;
        RSACng rsacng = null;
        try {
            using (RNGCryptoServiceProvider rngcryptoServiceProvider = new RNGCryptoServiceProvider()) {
                rngcryptoServiceProvider.GetBytes(array);
            }
            rsacng = new RSACng(2048);
            byte[] modulus = rsacng.ExportParameters(false).Modulus;
            if (modulus == null || modulus.Length != ModulusLength || (modulus[0] & 128) == 0) {
                throw new CryptographicException("Ephemeral key is invalid.");
            }
            using (SHA256 sha = SHA256.Create()) {
                array3 = sha.ComputeHash(modulus);
            }
            array2 = new byte[RequestMagic.Length + KeyLength + KeyLength + SessionTokenLength];
            Buffer.BlockCopy(RequestMagic, 0, array2, 0, RequestMagic.Length);
            Buffer.BlockCopy(array, 0, array2, RequestMagic.Length, KeyLength);
            Buffer.BlockCopy(array3, 0, array2, RequestMagic.Length + KeyLength, KeyLength);
            Encoding.ASCII.GetBytes(sessionToken, 0, SessionTokenLength, array2, RequestMagic.Length + KeyLength + KeyLength);
            byte[] encrypted;
            using (RSACng serverKey = CustodySession.ImportServerKey(string.Empty)) {
                encrypted = serverKey.Encrypt(array2, RSAEncryptionPadding.OaepSHA256);
            }
            CustodySession session = new CustodySession(sessionToken, bindTag, rsacng, Convert.ToBase64String(modulus), Convert.ToBase64String(encrypted), CustodySession.ToHex(array));
            rsacng = null;
            return session;
        }
        finally {
            Array.Clear(array, 0, array.Length);
            if (array2 != null) {
                Array.Clear(array2, 0, array2.Length);
            }
            if (rsacng != null) {
                rsacng.Dispose();
            }
        }
    }

    internal bool VerifyServerPolicy(string line) {
        try {
            if (line == null || line.Length > 512) {
                return false;
            }
            string[] array = line.Split(new char[] { '|' });
            if (array.Length != 3 || !string.Equals(array[0], "OK", StringComparison.Ordinal)) {
                return false;
            }
            if (!string.Equals(array[1], "allow", StringComparison.Ordinal) && !string.Equals(array[1], "exclude", StringComparison.Ordinal)) {
                return false;
            }
            byte[] signature = CustodySession.DecodeExactBase64(array[2], CustodySession.ModulusLength);
            byte[] bytes = Encoding.UTF8.GetBytes(string.Concat(new string[]
            {
                "garleren.host-capture.v1\n",
                this.sessionToken,
                "\n",
                this.bindTag,
                "\n",
                this.PublicKeyBase64,
                "\n",
                this.EncryptedGrantBase64,
                "\n",
                array[1]
            }));
            using (RSACng a = CustodySession.ImportServerKey(string.Empty)) {
                if (!a.VerifyData(bytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) {
                    return false;
                }
            }
            return string.Equals(array[1], "allow", StringComparison.Ordinal);
        } catch {
            return false;
        }
    }

    internal byte[] UnwrapKey(string grant) {
        if (this.exchanged || this.ephemeralKey == null) {
            throw new InvalidOperationException("Custody exchange is one-shot.");
        }
        this.exchanged = true;
        byte[] array = null;
        try {
            if (grant == null || grant.Length > 1024) {
                throw new InvalidDataException("Key grant is invalid.");
            }
            string[] array2 = grant.Split(new char[] { '|' });
            if (array2.Length != 3 || !string.Equals(array2[0], "OK", StringComparison.Ordinal)) {
                throw new InvalidDataException("Key grant was refused.");
            }
            byte[] wrappedKey = CustodySession.DecodeExactBase64(array2[1], CustodySession.ModulusLength);
            byte[] signature = CustodySession.DecodeExactBase64(array2[2], CustodySession.ModulusLength);
            byte[] bytes = Encoding.UTF8.GetBytes(string.Concat(new string[]
            {
                "garleren.host-bind.v1\n",
                this.sessionToken,
                "\n",
                this.bindTag,
                "\n",
                this.PublicKeyBase64,
                "\n",
                this.EncryptedGrantBase64,
                "\n",
                array2[1]
            }));
            using (RSACng rsacng = CustodySession.ImportServerKey(string.Empty)) {
                if (!rsacng.VerifyData(bytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) {
                    throw new CryptographicException("Key grant signature is invalid.");
                }
            }
            array = this.ephemeralKey.Decrypt(wrappedKey, RSAEncryptionPadding.OaepSHA256);
            if (array.Length != CustodySession.GrantMagic.Length + CustodySession.KeyLength + CustodySession.BindTagLength) {
                throw new InvalidDataException("Key grant is invalid.");
            }
            int num = 0;
            for (int i = 0; i < CustodySession.GrantMagic.Length; i++) {
                num |= array[i] ^ CustodySession.GrantMagic[i];
            }
            for (int j = 0; j < CustodySession.BindTagLength; j++) {
                num |= array[CustodySession.GrantMagic.Length + CustodySession.KeyLength + j] ^ (byte)this.bindTag[j];
            }
            if (num != 0) {
                throw new InvalidDataException("Key grant is invalid.");
            }
            byte[] array3 = new byte[CustodySession.KeyLength];
            Buffer.BlockCopy(array, CustodySession.GrantMagic.Length, array3, 0, CustodySession.KeyLength);
            return array3;
        } finally {
            if (array != null) {
                Array.Clear(array, 0, array.Length);
            }
            this.Dispose();
        }
    }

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
        if (text == null || text.Length != (length + 2) / 3 * 4) {
            throw new InvalidDataException("Key grant is invalid.");
        }
        byte[] array;
        try {
            array = Convert.FromBase64String(text);
        } catch (FormatException) {
            throw new InvalidDataException("Key grant is invalid.");
        }
        if (array.Length != length || !string.Equals(Convert.ToBase64String(array), text, StringComparison.Ordinal)) {
            throw new InvalidDataException("Key grant is invalid.");
        }
        return array;
    }

    internal static bool IsLowerHex(string value, int length) {
        if (value == null || value.Length != length) {
            return false;
        }
        string text = value;
        for (int i = 0; i < text.Length; i++) {
            char c = text[i];
            if (c < '0' || c > '9') {
                if (c < 'a' || c > 'f') {
                    return false;
                }
            }
        }
        return true;
    }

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
