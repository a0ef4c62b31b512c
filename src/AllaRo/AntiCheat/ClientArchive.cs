/*
 * Decrypts and verifies an encrypted client archive on disk, and returns the plaintext only when
 * both of its checks pass. The archive holds a fixed magic prefix, a 16-byte nonce, a 16-byte IV,
 * AES-256-CBC ciphertext, and a trailing 32-byte HMAC-SHA256 tag over everything before it.
 * DeriveKey turns the caller's 32-byte folder key and the archive nonce into separate encryption
 * and MAC keys. The tag is checked before anything is decrypted, and the decrypted bytes must then
 * match an expected SHA-256 hex digest.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AntiCheat
{
    internal static class ClientArchive {
        internal static byte[] DecryptClientArchive(string archivePath, byte[] folderKey, string expectedSha256)
    {
        // The digest is lowercased before the hex check, so an uppercase digest of 64 characters
        // is accepted.
        if (folderKey == null || folderKey.Length != KeyLength
            || !CustodySession.IsLowerHex(expectedSha256 == null ? null : expectedSha256.ToLowerInvariant(), 64))
        {
            throw new InvalidDataException("Client archive request is invalid.");
        }

        byte[] bytes = null;
        byte[] encryptionKey = null;
        byte[] macKey = null;
        byte[] plain = null;
        try
        {
            int totalLength;
            byte[] computedMac;
            int difference;
            byte[] iv;
            int cipherOffset;
            byte[] plainHash;
            string text;
            using (FileStream fileStream = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The header is the 6 magic bytes, the 16-byte nonce and the 16-byte IV, 38 bytes
                // in all.
                int headerLength = ArchiveMagic.Length + IvLength + IvLength;
                // The file must be longer than the header plus the 32-byte tag and at most 128
                // MiB, and its ciphertext must be whole AES blocks. The smallest accepted size is
                // 38 + 32 + 16 = 86 bytes; 87 fails because (87 - 70) % 16 is 1.
                if (fileStream.Length <= headerLength + KeyLength || fileStream.Length > ClientArchive.MaxArchiveBytes
                    || (fileStream.Length - headerLength - KeyLength) % AesBlockSize != 0L)
                {
                    throw new InvalidDataException("Client archive size is invalid.");
                }
                // The cast to int cannot overflow because the size is capped above.
                bytes = new byte[(int)fileStream.Length];
                int offset = 0;
                while (offset < bytes.Length)
                {
                    // Read may return fewer bytes than asked for, so it loops; a zero return means
                    // the file got shorter while being read.
                    int read = fileStream.Read(bytes, offset, bytes.Length - offset);
                    if (read <= 0)
                    {
                        throw new EndOfStreamException();
                    }
                    offset += read;
                }
            }

            for (int i = 0; i < ArchiveMagic.Length; i++)
            {
                if (bytes[i] != ArchiveMagic[i])
                {
                    throw new InvalidDataException("Client archive format is invalid.");
                }
            }
            // Both keys come from the same nonce, but their purpose labels differ, so the
            // encryption and MAC keys differ.
            encryptionKey = DeriveKey(folderKey, "garleren.client-jar.enc.v3", bytes, ArchiveMagic.Length);
            macKey = DeriveKey(folderKey, "garleren.client-jar.mac.v3", bytes, ArchiveMagic.Length);
            // totalLength excludes the trailing tag, so the MAC covers magic, nonce, IV and
            // ciphertext.
            totalLength = bytes.Length - KeyLength;
            difference = 0;
            using (HMACSHA256 hmacsha = new HMACSHA256(macKey))
            {
                computedMac = hmacsha.ComputeHash(bytes, 0, totalLength);
            }
            // All 32 tag bytes are compared and the differences ORed together, with no early exit
            // on the first mismatch.
            for (int j = 0; j < KeyLength; j++)
            {
                difference |= computedMac[j] ^ bytes[totalLength + j];
            }
            if (difference != 0)
            {
                throw new CryptographicException("Client archive authentication failed.");
            }

            iv = new byte[IvLength];
            Buffer.BlockCopy(bytes, ArchiveMagic.Length + IvLength, iv, 0, IvLength);
            cipherOffset = ArchiveMagic.Length + IvLength + IvLength;
            using (AesCryptoServiceProvider aesCryptoServiceProvider = new AesCryptoServiceProvider())
            {
                aesCryptoServiceProvider.KeySize = 256;
                aesCryptoServiceProvider.Mode = CipherMode.CBC;
                aesCryptoServiceProvider.Padding = PaddingMode.PKCS7;
                aesCryptoServiceProvider.Key = encryptionKey;
                aesCryptoServiceProvider.IV = iv;
                using (ICryptoTransform cryptoTransform = aesCryptoServiceProvider.CreateDecryptor())
                {
                    // The ciphertext runs from the end of the header to the start of the tag;
                    // PKCS7 padding is stripped, and a bad padding throws here.
                    plain = cryptoTransform.TransformFinalBlock(bytes, cipherOffset, totalLength - cipherOffset);
                }
            }

            using (SHA256 sha = SHA256.Create())
            {
                plainHash = sha.ComputeHash(plain);
            }
            text = expectedSha256.ToLowerInvariant();
            difference = 0;
            for (int j = 0; j < plainHash.Length; j++)
            {
                // Each digest byte is parsed from two hex characters at position j * 2.
                difference |= plainHash[j] ^ Convert.ToByte(text.Substring(j * 2, 2), 16);
            }
            if (difference != 0)
            {
                throw new CryptographicException("Client archive differs from the signed release.");
            }
            // Clearing the local before returning keeps the finally block from wiping the array
            // handed to the caller.
            byte[] result = plain;
            plain = null;
            return result;
        }
        finally
        {
            // Buffers holding file bytes, derived keys or a rejected plaintext are zeroed on
            // success and on every exception.
            if (bytes != null)
            {
                Array.Clear(bytes, 0, bytes.Length);
            }
            if (encryptionKey != null)
            {
                Array.Clear(encryptionKey, 0, encryptionKey.Length);
            }
            if (macKey != null)
            {
                Array.Clear(macKey, 0, macKey.Length);
            }
            if (plain != null)
            {
                Array.Clear(plain, 0, plain.Length);
            }
        }
    }

    /// <summary>
    /// Derives a 32-byte subkey as HMAC-SHA256, keyed by masterKey, over the ASCII purpose label
    /// followed by the 16 nonce bytes at offset.
    /// </summary>
    private static byte[] DeriveKey(byte[] masterKey, string purpose, byte[] envelope, int offset)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(purpose);
        byte[] array = new byte[bytes.Length + IvLength];
        Buffer.BlockCopy(bytes, 0, array, 0, bytes.Length);
        // v3 keys are bound to purpose and archive nonce.
        Buffer.BlockCopy(envelope, offset, array, bytes.Length, IvLength);
        using (HMACSHA256 hmacsha = new HMACSHA256(masterKey))
        {
            return hmacsha.ComputeHash(array);
        }
    }

    /// <summary>
    /// 134217728 bytes is 128 MiB.
    /// </summary>
    internal const long MaxArchiveBytes = 134217728L;
    private const int AesBlockSize = 16;
    private const int IvLength = 16;
    private const int KeyLength = 32;
    private static readonly byte[] ArchiveMagic = Encoding.ASCII.GetBytes("MZCE03");
    }
}
