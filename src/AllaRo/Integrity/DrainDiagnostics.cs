using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using App.Security;
using App.Strings;

namespace Integrity
{
    /// <summary>
    /// Diagnostics of the stored reports in the owner-only data folder, and the check of a player
    /// link before the shell opens it.
    /// </summary>
    internal static class DrainDiagnostics
    {
        /// <summary>The summary of the last hash log; null until one was written.</summary>
        internal static string LastDrainSummary { get; private set; }

        /// <summary>
        /// Writes the name, SHA-256 and size of each stored file into a log under logsRoot. The
        /// folder is only validated, never changed. Returns the number of files, or -1 on failure.
        /// </summary>
        internal static int WriteStoredHashLog(string logsRoot, Action<string> log)
        {
            try
            {
                string folder;
                if (!SecureDirectory.TryGetValidatedDirectory(out folder))
                {
                    LastDrainSummary = StringTable.StoredHashFolderInvalid();
                    log?.Invoke(LastDrainSummary);
                    return -1;
                }
                StringBuilder lines = new StringBuilder();
                int count = 0;
                long bytes = 0;
                using (SHA256 sha = SHA256.Create())
                {
                    foreach (string path in Directory.EnumerateFiles(folder, StringTable.nm(), SearchOption.TopDirectoryOnly))
                    {
                        if (count >= SecureDirectory.MaxFileCount)
                            break;
                        using (FileStream stream = DirectoryGuard.OpenFile(path))
                        {
                            string hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
                            lines.Append(Path.GetFileName(path)).Append(' ').Append(hash).Append(' ').Append(stream.Length.ToString(CultureInfo.InvariantCulture)).Append('\n');
                            bytes += stream.Length;
                        }
                        count++;
                    }
                }
                Directory.CreateDirectory(logsRoot);
                File.WriteAllText(Path.Combine(logsRoot, StringTable.StoredHashLogFileName()), lines.ToString());
                LastDrainSummary = StringTable.StoredHashSummary() + count.ToString(CultureInfo.InvariantCulture) + StringTable.CachedText84() + bytes.ToString(CultureInfo.InvariantCulture);
                log?.Invoke(LastDrainSummary);
                return count;
            }
            catch (Exception ex)
            {
                LastDrainSummary = StringTable.StoredHashFailed() + ex.GetType().Name;
                log?.Invoke(LastDrainSummary);
                return -1;
            }
        }

        /// <summary>
        /// Returns the normalised link when it is an absolute HTTPS URL with a host and no user
        /// part (which could make one host look like another); null refuses it.
        /// </summary>
        internal static string ValidatePlayerUrl(string url)
        {
            Uri uri;
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out uri))
                return null;
            if (uri.Scheme != Uri.UriSchemeHttps || uri.Host.Length == 0 || uri.UserInfo.Length != 0)
                return null;
            return uri.AbsoluteUri;
        }
    }
}
