using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using App.Strings;

namespace Integrity
{
    /// <summary>
    /// Blocked-path rules: the paths of running programs and the entries of the launcher's data
    /// folder are checked against them, and game arguments must not lead outside safe paths.
    /// </summary>
    internal static class PathSafety
    {
        // Bounds the folder walk so a flooded folder cannot stall a check.
        private const int MaximumFolderEntries = 20000;

        private static readonly string[] BlockedRules = StringTable.PathSafetyRules().Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
        private static Action<string> log;

        /// <summary>The rule that the last check blocked on; null until one does.</summary>
        internal static string LastBlockedRule { get; private set; }

        /// <summary>Keeps the log for the periodic checks, which have no log of their own.</summary>
        internal static void SetLog(Action<string> log)
        {
            PathSafety.log = log;
        }

        /// <summary>The start-up check over programs and the data folder; false refuses the start.</summary>
        internal static bool CheckAtStart(Action<string> note)
        {
            List<string> findings = Check(true, 8);
            foreach (string finding in findings)
                note?.Invoke(StringTable.PathSafetyBlockedPrefix() + finding);
            return findings.Count == 0;
        }

        /// <summary>
        /// The periodic check: true when a blocked path is found, with its text. The data-folder
        /// walk runs only when folders is set; the running programs are always checked.
        /// </summary>
        internal static bool TryFindBlockedPath(bool folders, out string text)
        {
            List<string> findings = Check(folders, 1);
            text = findings.Count == 0 ? null : findings[0];
            if (text != null)
                log?.Invoke(StringTable.PathSafetyBlockedPrefix() + text);
            return text != null;
        }

        /// <summary>
        /// A game argument is unsafe when it holds a control character or a quote (either could
        /// split the command line), a UNC or device path, a ".." segment, or a blocked rule.
        /// </summary>
        internal static bool IsUnsafe(string argument)
        {
            if (string.IsNullOrEmpty(argument))
                return false;
            foreach (char c in argument)
                if (char.IsControl(c) || c == '"')
                    return true;
            if (argument.IndexOf(@"\\", StringComparison.Ordinal) >= 0 || argument.StartsWith("//", StringComparison.Ordinal))
                return true;
            foreach (string segment in argument.Split('\\', '/', '=', ';'))
                if (segment == "..")
                    return true;
            return MatchRule(argument) != null;
        }

        private static string MatchRule(string path)
        {
            foreach (string rule in BlockedRules)
                if (path.IndexOf(rule, StringComparison.OrdinalIgnoreCase) >= 0)
                    return rule;
            return null;
        }

        private static List<string> Check(bool folders, int limit)
        {
            List<string> findings = new List<string>();
            foreach (Process process in Process.GetProcesses())
            {
                using (process)
                {
                    if (findings.Count >= limit)
                        continue;
                    string path;
                    try { path = process.MainModule.FileName; }
                    catch { try { path = process.ProcessName; } catch { continue; } }
                    Record(findings, path);
                }
            }
            if (folders && findings.Count < limit)
            {
                try
                {
                    string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.CachedText1678());
                    int seen = 0;
                    if (Directory.Exists(root))
                        foreach (string entry in Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories))
                        {
                            if (++seen > MaximumFolderEntries || findings.Count >= limit)
                                break;
                            Record(findings, entry.Substring(root.Length));
                        }
                }
                catch (Exception ex)
                {
                    log?.Invoke(StringTable.PathSafetyWalkFailed() + ex.GetType().Name);
                }
            }
            return findings;
        }

        private static void Record(List<string> findings, string path)
        {
            string rule = MatchRule(path ?? string.Empty);
            if (rule == null)
                return;
            LastBlockedRule = rule;
            findings.Add(Path.GetFileName(path.TrimEnd('\\', '/')));
        }
    }
}
