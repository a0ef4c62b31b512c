using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using App.Security;
using App.Strings;

namespace Integrity
{
    /// <summary>
    /// Files in the owner-only data folder that SecureDirectory resolves: each is written to a
    /// journal file first and then moved or replaced into place (the replace keeps a backup), so
    /// SecureDirectory's cleanup of stale journals and backups covers a write cut short.
    /// </summary>
    internal static class SecureStore
    {
        internal sealed class CleanupReport
        {
            internal int SetAside;
            internal int Failed;
            internal string Summary;
        }

        /// <summary>
        /// Stores one protected report for the user and run. An empty payload means that nothing
        /// was encrypted, so nothing is stored.
        /// </summary>
        internal static bool SaveProtectedToken(string user, string payload, bool withReport, string runId)
        {
            if (string.IsNullOrEmpty(payload))
                return false;
            string name = StringTable.ProtectedTokenPrefix() + runId + "-" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture) + StringTable.ProtectedTokenSuffix();
            string body = (user ?? string.Empty) + "\n" + (withReport ? "1" : "0") + "\n" + runId + "\n" + payload;
            return Write(name, Encoding.UTF8.GetBytes(body));
        }

        /// <summary>
        /// Writes one file of at most SecureDirectory.MaxFileBytes; a larger one would make the
        /// folder fail its own check.
        /// </summary>
        internal static bool Write(string name, byte[] content)
        {
            string folder;
            if (content == null || content.Length == 0 || content.Length > SecureDirectory.MaxFileBytes || !SecureDirectory.TryGetSecureDataPath(out folder))
                return false;
            string target = Path.Combine(folder, name);
            string journal = target + StringTable.SecureJournalSuffix();
            try
            {
                using (DirectoryGuard.FileTransaction guard = new DirectoryGuard.FileTransaction(false))
                {
                    guard.Pin(folder);
                    using (FileStream stream = new FileStream(journal, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        stream.Write(content, 0, content.Length);
                        stream.Flush(true);
                    }
                    // The folder must still be the pinned one before the journal takes the name.
                    if (!guard.IsUnchanged())
                        throw new IOException(folder);
                    if (File.Exists(target))
                        File.Replace(journal, target, target + StringTable.SecureBackupSuffix());
                    else
                        File.Move(journal, target);
                }
                return true;
            }
            catch
            {
                try { File.Delete(journal); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Resolving the folder already removes stale journals and backups. A folder that still
        /// fails holds files that break its limits: payloads that are empty or too large, and then
        /// the oldest payloads until there is room for one more file, are moved aside beside the
        /// folder rather than deleted.
        /// </summary>
        internal static CleanupReport CleanupStaleFiles(Action<string> log)
        {
            CleanupReport report = new CleanupReport();
            string folder;
            if (SecureDirectory.TryGetSecureDataPath(out folder))
            {
                report.Summary = StringTable.SecureCleanupClean();
                return report;
            }
            if (!SecureDirectory.TryGetValidatedDirectory(out folder))
            {
                report.Failed = 1;
                report.Summary = StringTable.SecureCleanupUnusable();
                return report;
            }
            string aside = Path.Combine(Path.GetDirectoryName(folder), StringTable.SecureSetAsideFolder());
            int entries = 0;
            foreach (string entry in Directory.EnumerateFileSystemEntries(folder))
                entries++;
            List<KeyValuePair<DateTime, string>> payloads = new List<KeyValuePair<DateTime, string>>();
            long bytes = 0;
            foreach (string path in Directory.EnumerateFiles(folder, StringTable.nm(), SearchOption.TopDirectoryOnly))
            {
                long length = -1;
                try { using (FileStream stream = DirectoryGuard.OpenFile(path)) length = stream.Length; } catch { }
                if (length <= 0 || length > SecureDirectory.MaxFileBytes)
                {
                    if (SetAside(path, aside, report, log)) entries--;
                    continue;
                }
                bytes += length;
                payloads.Add(new KeyValuePair<DateTime, string>(File.GetLastWriteTimeUtc(path), path));
            }
            payloads.Sort((x, y) => x.Key.CompareTo(y.Key));
            // The same room rule as SecureDirectory's resolution: fewer than MaxEntries entries and
            // MaxFileCount payloads, and space for one more file of MaxFileBytes.
            int remaining = payloads.Count;
            for (int i = 0; i < payloads.Count && (entries >= SecureDirectory.MaxEntries || remaining >= SecureDirectory.MaxFileCount || bytes + SecureDirectory.MaxFileBytes > SecureDirectory.MaxTotalBytes); i++)
            {
                long length = new FileInfo(payloads[i].Value).Length;
                if (SetAside(payloads[i].Value, aside, report, log))
                {
                    entries--;
                    remaining--;
                    bytes -= length;
                }
            }
            bool resolved = SecureDirectory.TryGetSecureDataPath(out folder);
            report.Summary = StringTable.SecureCleanupSetAside() + report.SetAside.ToString(CultureInfo.InvariantCulture)
                + StringTable.SecureCleanupFailed() + report.Failed.ToString(CultureInfo.InvariantCulture)
                + StringTable.SecureCleanupResolved() + (resolved ? "1" : "0");
            return report;
        }

        private static bool SetAside(string path, string aside, CleanupReport report, Action<string> log)
        {
            try
            {
                Directory.CreateDirectory(aside);
                File.Move(path, Path.Combine(aside, Path.GetFileName(path)));
                report.SetAside++;
                return true;
            }
            catch (Exception ex)
            {
                report.Failed++;
                log?.Invoke(StringTable.SecureCleanupMoveFailed() + Path.GetFileName(path) + StringTable.CachedText84() + ex.GetType().Name);
                return false;
            }
        }
    }
}
