using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AntiCheat
{
    internal static class ClientArchive {
        internal static byte[] DecryptClientArchive(string archivePath, byte[] folderKey, string expectedSha256)
    {
        if (folderKey == null || folderKey.Length != KeyLength
            || !CustodySession.IsLowerHex(expectedSha256 == null ? null : expectedSha256.ToLowerInvariant(), 64))
        {
            throw new InvalidDataException("Client archive request is invalid.");
        }

        byte[] bytes = null;
        byte[] array = null;
        byte[] array2 = null;
        byte[] plain = null;
        try
        {
            int totalLength;
            byte[] computedMac;
            int difference;
            byte[] iv;
            int cipherOffset;
            byte[] array4;
            string text;
            using (FileStream fileStream = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                int num = ArchiveMagic.Length + IvLength + IvLength;
                if (fileStream.Length <= num + KeyLength || fileStream.Length > ClientArchive.MaxArchiveBytes
                    || (fileStream.Length - num - 32L) % 16L != 0L)
                {
                    throw new InvalidDataException("Client archive size is invalid.");
                }
                bytes = new byte[(int)fileStream.Length];
                int num5 = 0;
                while (num5 < bytes.Length)
                {
                    int num6 = fileStream.Read(bytes, num5, bytes.Length - num5);
                    if (num6 <= 0)
                    {
                        throw new EndOfStreamException();
                    }
                    num5 += num6;
                }
            }

            for (int i = 0; i < ArchiveMagic.Length; i++)
            {
                if (bytes[i] != ArchiveMagic[i])
                {
                    throw new InvalidDataException("Client archive format is invalid.");
                }
            }
            array = DeriveKey(folderKey, "garleren.client-jar.enc.v3", bytes, ArchiveMagic.Length);
            array2 = DeriveKey(folderKey, "garleren.client-jar.mac.v3", bytes, ArchiveMagic.Length);
            totalLength = bytes.Length - KeyLength;
            difference = 0;
            using (HMACSHA256 hmacsha = new HMACSHA256(array2))
            {
                computedMac = hmacsha.ComputeHash(bytes, 0, totalLength);
            }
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
                aesCryptoServiceProvider.Key = array;
                aesCryptoServiceProvider.IV = iv;
                using (ICryptoTransform cryptoTransform = aesCryptoServiceProvider.CreateDecryptor())
                {
                    plain = cryptoTransform.TransformFinalBlock(bytes, cipherOffset, totalLength - cipherOffset);
                }
            }

            using (SHA256 sha = SHA256.Create())
            {
                array4 = sha.ComputeHash(plain);
            }
            text = expectedSha256.ToLowerInvariant();
            difference = 0;
            for (int j = 0; j < array4.Length; j++)
            {
                difference |= array4[j] ^ Convert.ToByte(text.Substring(j * 2, 2), 16);
            }
            if (difference != 0)
            {
                throw new CryptographicException("Client archive differs from the signed release.");
            }
            byte[] result = plain;
            plain = null;
            return result;
        }
        finally
        {
            if (bytes != null)
            {
                Array.Clear(bytes, 0, bytes.Length);
            }
            if (array != null)
            {
                Array.Clear(array, 0, array.Length);
            }
            if (array2 != null)
            {
                Array.Clear(array2, 0, array2.Length);
            }
            if (plain != null)
            {
                Array.Clear(plain, 0, plain.Length);
            }
        }
    }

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

    internal const long MaxArchiveBytes = 134217728L;
    private const int AesBlockSize = 16;
    private const int IvLength = 16;
    private const int KeyLength = 32;
    private static readonly byte[] ArchiveMagic = Encoding.ASCII.GetBytes("MZCE03");
    }
}
