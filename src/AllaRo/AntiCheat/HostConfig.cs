/*
 * Seals a text configuration by putting an HMAC-SHA256 tag in front of it, and unseals it by
 * checking that tag before returning the text. Both directions derive a 32-byte key from a
 * 64-character hex string and share one size limit, so any text Seal accepts also fits what Unseal
 * allows.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AntiCheat
{
    internal static class HostConfig
    {
        internal const int MaxConfigBytes = 1024 * 1024;
        private const string HeaderPrefix = "MZHA1:";

        internal static string Seal(string config, string hexKey)
        {
            // The strict encoder throws on unpaired surrogates instead of substituting replacement
            // characters, so the tag covers exactly the given text.
            byte[] bytes = new UTF8Encoding(false, true).GetBytes(config);
            // Leaves 128 bytes of headroom under the limit that Unseal enforces, which is enough
            // for the 51-byte header; for example, a 1,048,448-byte config seals to 1,048,499
            // bytes.
            if (bytes.Length > MaxConfigBytes - 128)
            {
                throw new InvalidDataException("Host config too large.");
            }
            byte[] hash = ComputeHmac(bytes, hexKey);
            return HeaderPrefix + Convert.ToBase64String(hash) + "\n" + config;
        }

        internal static string Unseal(byte[] data, string hexKey)
        {
            if (data == null || data.Length > MaxConfigBytes)
            {
                throw new InvalidDataException("Host config size invalid.");
            }
            string value = new UTF8Encoding(false, true).GetString(data);
            int idx = value.IndexOf('\n');
            // The header is the prefix plus the 44-character Base64 form of a 32-byte HMAC, so the
            // first newline must be at index 50; any other layout is rejected before decoding.
            if (idx != 50 || value.StartsWith(HeaderPrefix, StringComparison.Ordinal) == false)
            {
                throw new InvalidDataException("Host config authentication missing.");
            }
            byte[] stored = Convert.FromBase64String(
                value.Substring(6, idx - 6)
            );
            string payload = value.Substring(idx + 1);
            byte[] expected = ComputeHmac(Encoding.UTF8.GetBytes(payload), hexKey);
            // Starting from the length XOR and scanning every expected byte without an early exit
            // means any length or byte difference leaves diff nonzero.
            int diff = expected.Length ^ stored.Length;
            for (int i = 0; i < expected.Length; i++)
            {
                diff |= expected[i] ^ (i < stored.Length ? stored[i] : 0);
            }
            if (diff != 0)
            {
                throw new InvalidDataException("Host config authentication failed.");
            }
            return payload;
        }

        internal static bool IsHexKey(string key)
        {
            if (key == null || key.Length != 64)
            {
                return false;
            }
            foreach (char c in key)
            {
                bool isHex = (c >= '0' && c <= '9') ||
                    (c >= 'a' && c <= 'f') ||
                    (c >= 'A' && c <= 'F');
                if (isHex == false)
                {
                    return false;
                }
            }
            return true;
        }

        internal static void RequireNoControlChars(string field)
        {
            if (field == null || field.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0)
            {
                throw new InvalidDataException(
                    "Host config field contains a control character."
                );
            }
        }

        private static byte[] ComputeHmac(byte[] data, string hexKey)
        {
            if (IsHexKey(hexKey) == false)
            {
                throw new InvalidDataException("Host launch key invalid.");
            }
            byte[] key = new byte[32];
            try
            {
                for (int i = 0; i < key.Length; i++)
                {
                    key[i] = Convert.ToByte(
                        hexKey.Substring(i * 2, 2),
                        16
                    );
                }
                using (HMACSHA256 h = new HMACSHA256(key))
                {
                    return h.ComputeHash(data);
                }
            }
            finally
            {
                // Zeroes the decoded key on every path, including when the HMAC computation
                // throws.
                Array.Clear(key, 0, key.Length);
            }
        }
    }
}
