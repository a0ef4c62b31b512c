using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using App.Strings;

namespace Integrity
{
    /// <summary>
    /// Records of what the module scanner saw: one line of tab-separated fields each. A batch of
    /// records is written to a report file, and its path goes to the observation sink
    /// (MainWindow.SubmitBrowserSecurityReport), which reads the file back with TryRead.
    /// </summary>
    internal static class InspectionReports
    {
        /// <summary>
        /// A batch must reach the security report whole: SubmitSecurityReport cuts its payload to
        /// 15000 characters and needs the rest for its own lines.
        /// </summary>
        private const int MaximumBatchCharacters = 12000;
        private const int MaximumFieldCharacters = 1024;

        /// <summary>The module's full path with its file's size and write time, so a replaced file is a new identity.</summary>
        internal static string GetProcessModuleIdentity(string fileName)
        {
            try
            {
                FileInfo file = new FileInfo(fileName);
                return file.FullName + "\t" + file.Length.ToString(CultureInfo.InvariantCulture) + "\t" +
                    file.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
            }
            catch
            {
                return fileName;
            }
        }

        /// <summary>Only a refusal whose detail says the proof could not be read (ModulePolicy) is inconclusive.</summary>
        internal static bool IsConclusive(bool accepted, string detail)
        {
            return accepted || detail == null || !detail.StartsWith(StringTable.ProofUnavailable(), StringComparison.Ordinal);
        }

        /// <summary>One line of at most maximum characters; control characters become spaces.</summary>
        internal static string Bounded(string text, int maximum)
        {
            StringBuilder line = new StringBuilder();
            foreach (char c in Truncate(text, maximum)) line.Append(char.IsControl(c) ? ' ' : c);
            return line.ToString();
        }

        internal static string Truncate(string text, int maximum)
        {
            if (text == null) return string.Empty;
            return text.Length <= maximum ? text : text.Substring(0, maximum);
        }

        internal static string CreateRecord(DateTime time, int processId, string source, bool complete, string detail)
        {
            return Line(time, processId, source, complete.ToString(), detail);
        }

        internal static string CreateRecord(DateTime time, int processId, string source, string status, string file, ModuleTrust role, string detail)
        {
            return Line(time, processId, source, status, file, role.ToString(), detail);
        }

        internal static string CreateRecord(DateTime time, int processId, string source, string detail)
        {
            return Line(time, processId, source, detail);
        }

        /// <summary>
        /// Writes the batch, under a header line, to a new report file and returns its path; empty
        /// when the batch is too large for one report or cannot be written.
        /// </summary>
        internal static string WriteBatch(int processId, List<string> records)
        {
            string text = Line(DateTime.UtcNow, processId, records.Count.ToString(CultureInfo.InvariantCulture)) + "\n" + string.Join("\n", records);
            if (text.Length > MaximumBatchCharacters) return string.Empty;
            string path = null;
            try
            {
                path = Path.GetTempFileName();
                File.WriteAllText(path, text, new UTF8Encoding(false));
                return path;
            }
            catch
            {
                try { if (path != null) File.Delete(path); }
                catch { }
                return string.Empty;
            }
        }

        /// <summary>Reads a report file from WriteBatch and deletes it: each report is read once.</summary>
        internal static bool TryRead(string path, out string report)
        {
            try
            {
                report = File.ReadAllText(path, Encoding.UTF8);
            }
            catch
            {
                report = null;
                return false;
            }
            try { File.Delete(path); }
            catch { }
            return true;
        }

        internal static string Line(DateTime time, int processId, params string[] fields)
        {
            StringBuilder line = new StringBuilder(time.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
            line.Append('\t').Append(processId.ToString(CultureInfo.InvariantCulture));
            foreach (string field in fields) line.Append('\t').Append(Bounded(field, MaximumFieldCharacters));
            return line.ToString();
        }
    }

    internal static class ProcessEvidence
    {
        internal static string CreateRecord(DateTime time, int processId, string fileName, ModuleTrust role)
        {
            return InspectionReports.Line(time, processId, fileName, role.ToString());
        }

        /// <summary>
        /// The hint is a record from CreateRecord, taken only for this process and inside the time
        /// window. The evidence adds what the module's file holds now: its size and SHA-256.
        /// </summary>
        internal static bool TryCollect(string hint, int processId, DateTime notBefore, DateTime notAfter, out string evidence)
        {
            evidence = null;
            string[] fields = hint.Split('\t');
            DateTime time;
            int owner;
            if (fields.Length != 4 ||
                !DateTime.TryParseExact(fields[0], "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out time) ||
                !int.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out owner) || owner != processId)
                return false;
            time = time.ToUniversalTime();
            if (time < notBefore.ToUniversalTime() || time > notAfter.ToUniversalTime()) return false;
            string facts;
            try
            {
                using (FileStream file = new FileStream(fields[2], FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (SHA256 sha = SHA256.Create())
                    facts = file.Length.ToString(CultureInfo.InvariantCulture) + "\t" + BitConverter.ToString(sha.ComputeHash(file)).Replace("-", string.Empty);
            }
            catch (Exception ex)
            {
                facts = ex.GetType().Name;
            }
            evidence = hint + "\t" + facts;
            return true;
        }
    }
}
