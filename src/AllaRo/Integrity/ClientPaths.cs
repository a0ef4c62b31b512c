/*
 * Supplies two strings: a client files path rebuilt from a stored byte array on every read, and a
 * base URL. The base URL comes from an environment variable when FeatureGate.Enabled is true and
 * that variable is set, and otherwise from a fixed value.
 */
using System;
using System.Text;

namespace Integrity
{
    internal static class ClientPaths
    {
        private const string DefaultBase = @"https://files.example/indir/";

        private static readonly byte[] EncodedClientFilesPath =
        {
            0x6B, 0x4E, 0xAD, 0x81, 0xE1, 0xC3, 0x21, 0x56, 0xBD, 0x9D, 0xFC, 0xD8, 0x26, 0x1A, 0xEE, 0xE9,
            0x98, 0xBB, 0xBB, 0x71, 0x33, 0xEC, 0xCC, 0xB5, 0x97, 0x20, 0x58, 0xA4
        };

        internal static string ClientFilesPath
        {
            get
            {
                var decoded = new byte[EncodedClientFilesPath.Length];
                try
                {
                    for (var i = 0; i < EncodedClientFilesPath.Length; i++)
                    {
                        // The key depends only on the index. For example, i=0 gives 90, i=1 gives
                        // 121, and i=7 gives 90+(217%197)=110.
                        var key = unchecked((90 + ((i * 31) % 197)) & 0xFF);
                        decoded[i] = (byte)(EncodedClientFilesPath[i] ^ key);
                    }
                    return Encoding.ASCII.GetString(decoded);
                }
                finally
                {
                    // The scratch array is wiped after the string is built. The returned string
                    // itself is not cleared.
                    Array.Clear(decoded, 0, decoded.Length);
                }
            }
        }

        internal static string BaseUrl
        {
            get
            {
                if (FeatureGate.Enabled)
                {
                    var envBase = Environment.GetEnvironmentVariable(AdminKey.SharedS("dVBEVF9CQVNF"));
                    if (!string.IsNullOrWhiteSpace(envBase))
                    {
                        // Appends the CachedText158 suffix only if it is missing, so it is never
                        // doubled.
                        return envBase.EndsWith(App.Strings.StringTable.CachedText158(), StringComparison.Ordinal)
                            ? envBase
                            : envBase + App.Strings.StringTable.CachedText158();
                    }
                }

                return AdminKey.SharedS("aHR0cHM6Ly9jbG91ZGNsLm11emNyYWZ0LmNvbS9pbmRpci8=");
            }
        }
    }
}
