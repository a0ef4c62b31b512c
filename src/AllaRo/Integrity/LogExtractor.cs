using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using App.Strings;

namespace Integrity
{
    /// <summary>
    /// Cuts one launch's section out of that launch's log: the lines between the first line that
    /// carries the launch marker and the next one (or the end of the log, if the launch never
    /// wrote its closing marker).
    /// </summary>
    internal static class LogExtractor
    {
        // The same 2 MiB cap as the launch log summary.
        private const long MaximumLogBytes = 2097152L;

        /// <summary>
        /// Returns a short status text and never throws; section is null unless the marker was
        /// found in a log written inside [notBefore, notAfter].
        /// </summary>
        internal static string Extract(string dataFolder, int launchId, uint marker, DateTime notBefore, DateTime notAfter, out string section)
        {
            section = null;
            if (launchId <= 0)
                return StringTable.LogSectionNoLaunch();
            string fileName = StringTable.CachedText3411() + launchId.ToString(CultureInfo.InvariantCulture) + StringTable.CachedText3412();
            try
            {
                string path = Path.Combine(Path.Combine(dataFolder, StringTable.CachedText102()), fileName);
                FileInfo info = new FileInfo(path);
                if (!info.Exists)
                    return StringTable.LogSectionMissing() + fileName;
                // Both bounds are compared with the UTC write time, so local bounds are converted.
                DateTime written = info.LastWriteTimeUtc;
                if (written < notBefore.ToUniversalTime() || written > notAfter.ToUniversalTime())
                    return StringTable.LogSectionOutOfWindow() + fileName;
                if (info.Length <= 0L || info.Length > MaximumLogBytes)
                    return StringTable.LogSectionSize() + fileName;
                string[] lines;
                // The launch may still be appending, so writers are not locked out.
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    lines = reader.ReadToEnd().Split('\n');
                string token = marker.ToString("X8", CultureInfo.InvariantCulture);
                List<string> picked = null;
                bool closed = false;
                foreach (string raw in lines)
                {
                    string line = raw.TrimEnd('\r');
                    bool marked = line.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
                    if (picked == null)
                    {
                        if (marked)
                            picked = new List<string>();
                    }
                    else if (marked)
                    {
                        closed = true;
                        break;
                    }
                    else
                        picked.Add(line);
                }
                if (picked == null)
                    return StringTable.LogSectionNoMarker() + fileName;
                // Without a closing marker the section runs to the end; the empty piece after the
                // log's last newline is not a line.
                if (!closed && picked.Count > 0 && picked[picked.Count - 1].Length == 0)
                    picked.RemoveAt(picked.Count - 1);
                section = string.Join("\n", picked.ToArray());
                return StringTable.LogSectionFound() + fileName + StringTable.CachedText84() + picked.Count.ToString(CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                return StringTable.LogSectionFailed() + ex.GetType().Name;
            }
        }
    }
}
