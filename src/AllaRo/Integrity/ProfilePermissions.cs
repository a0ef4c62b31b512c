/*
 * Audits ownership and access rules on the folders from the user profile down to three watched
 * application data folders, and on the files directly inside those watched folders.
 * AuditProfilePermissions gathers PermissionFinding records into a RepairReport. RepairFindings
 * removes explicit allow rules that give an untrusted account more than read and execute, then
 * audits again from scratch and returns that new report. BuildSummary, DescribePath and
 * DescribeFinding turn findings into short text that shows folder depth and one name rather than
 * full paths. ProfileOverride and RoamingOverride are shared static state that replace the system
 * folder lookups when set.
 */
namespace Integrity;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using App.Strings;

/// <summary>
/// Kullanıcı profili ve uygulama veri klasörlerinin sahiplik ve ACL denetimi; yalnız açıkça
/// eklenmiş, güvenilmeyen hesaplara yazma veren ACE'ler onarılabilir.
/// </summary>
internal static class ProfilePermissions
{
    /// <summary>
    /// Windows FILE_GENERIC_READ, FILE_GENERIC_EXECUTE, FILE_GENERIC_WRITE and FILE_ALL_ACCESS
    /// masks in decimal, used to expand generic bits and to decide which rights go beyond reading.
    /// </summary>
    private const int FileGenericRead    = 1179785;
    private const int FileGenericExecute = 1179808;
    private const int FileGenericWrite   = 1179926;
    private const int FileAllAccess      = 2032127;
    private const string LocalSystem     = "S-1-5-18";
    private const string Administrators  = "S-1-5-32-544";

    /// <summary>
    /// When non-null these replace the real user profile and roaming application data folders, both
    /// in the audit and in DescribePath.
    /// </summary>
    internal static string ProfileOverride;
    internal static string RoamingOverride;

    internal const string UnrepairableText = "Kullanıcı profil klasörünüzün izinleri GarleRen güvenlik hizmeti tarafından kabul edilmiyor ve Launcher bunu kendi başına düzeltemedi.\n\nKlasör: {0}\nNeden: {1}\n\nsupport.example/destek adresine bu pencerenin görüntüsüyle ulaşın.";

    /// <summary>
    /// Account holds an account SID, a file system name or an exception type, depending on Kind.
    /// Rule is stored only for explicit rules, so RepairFindings can remove exactly that entry.
    /// </summary>
    internal sealed class PermissionFinding
    {
        internal string Path;
        internal bool IsFile;
        internal string Kind;
        internal string Account;
        internal int Mask;
        internal FileSystemAccessRule Rule;
        internal bool Repairable { get { return Kind == StringTable.Yw(); } }
    }

    /// <summary>
    /// Clean depends only on Findings; the counters are filled by RepairFindings and Summary by
    /// BuildSummary.
    /// </summary>
    internal sealed class RepairReport
    {
        internal int Repaired;
        internal int Unrepairable;
        internal int Failed;
        internal string Summary;
        internal bool Clean { get { return Findings.Count == 0; } }
        internal readonly List<PermissionFinding> Findings = new List<PermissionFinding>();
    }

    // Genel (GENERIC_*) hakları dosya sistemi karşılıklarına açar.
    private static int expandGeneric(long rights)
    {
        // The top four bits are cleared so the result fits in an int, and each set generic bit
        // adds its specific mask. For example, 0x80000000 becomes 1179785, which passes inspect's
        // read-only test, while 0x40000000 becomes 1179926 and is reported.
        long expanded = rights & 0x0FFFFFFFL;
        if ((rights & 0x80000000L) != 0) expanded |= FileGenericRead;
        if ((rights & 0x40000000L) != 0) expanded |= FileGenericWrite;
        if ((rights & 0x20000000L) != 0) expanded |= FileGenericExecute;
        if ((rights & 0x10000000L) != 0) expanded |= FileAllAccess;
        return (int)expanded;
    }

    /// <summary>
    /// Lists the profile root, each folder between it and the third watched folder, then any
    /// watched folder not already listed. With profile C:\U\a and third folder C:\U\a\R\X\Y\Z this
    /// gives C:\U\a, C:\U\a\R, C:\U\a\R\X, C:\U\a\R\X\Y, then the three watched folders. Empty
    /// input, or a third folder outside the profile, gives an empty list.
    /// </summary>
    internal static List<string> GetFoldersToCheck(string profile, string roaming)
    {
        List<string> chain = new List<string>();
        if (string.IsNullOrEmpty(profile) || string.IsNullOrEmpty(roaming)) return chain;
        string appData = Path.Combine(roaming, StringTable.QH(), StringTable.Wd());
        string[] watched = new string[] { Path.Combine(appData, StringTable.Yt()), Path.Combine(appData, StringTable.YU()), Path.Combine(appData, StringTable.WE()) };
        string deepest = watched[2];
        if (!deepest.StartsWith(profile, StringComparison.OrdinalIgnoreCase)) return chain;
        chain.Add(profile.TrimEnd('\\'));
        for (int i = profile.TrimEnd('\\').Length + 1; i < deepest.Length; i++) if (deepest[i] == '\\') chain.Add(deepest.Substring(0, i));
        foreach (string watchedPath in watched) if (!chain.Contains(watchedPath, StringComparer.OrdinalIgnoreCase)) chain.Add(watchedPath);
        return chain;
    }

    /// <summary>
    /// If the current user's SID cannot be read, the report carries only the Fq() summary and no
    /// findings.
    /// </summary>
    internal static RepairReport AuditProfilePermissions()
    {
        RepairReport result = new RepairReport();
        string sid;
        try { sid = WindowsIdentity.GetCurrent().User.Value; }
        catch { result.Summary = StringTable.Fq(); return result; }
        string profile = ProfileOverride ?? folder(Environment.SpecialFolder.UserProfile);
        string roaming = RoamingOverride ?? folder(Environment.SpecialFolder.ApplicationData);
        // Folders are inspected parent first, and missing ones are skipped; afterwards only files
        // directly inside each watched folder are inspected, not its subfolders.
        foreach (string parent in GetFoldersToCheck(profile, roaming))
            if (Directory.Exists(parent)) inspect(parent, false, sid, result);
        string appData = Path.Combine(roaming ?? string.Empty, StringTable.QH(), StringTable.Wd());
        string[] watchedNames = new string[] { StringTable.Yt(), StringTable.YU(), StringTable.WE() };
        for (int i = 0; i < watchedNames.Length; i++)
        {
            string path = Path.Combine(appData, watchedNames[i]);
            if (!Directory.Exists(path)) continue;
            try { foreach (string name in Directory.GetFiles(path)) inspect(name, true, sid, result); }
            catch (Exception error) { result.Findings.Add(new PermissionFinding { Path = path, Kind = StringTable.Yu(), Account = error.GetType().Name }); }
        }
        result.Summary = BuildSummary(result);
        return result;
    }

    private static string folder(Environment.SpecialFolder which)
    {
        try { return Environment.GetFolderPath(which); } catch { return null; }
    }

    private static void inspect(string path, bool isFile, string sid, RepairReport result)
    {
        try
        {
            // A reparse point is reported and its ACL is not read, so no rule on it is listed.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) { result.Findings.Add(new PermissionFinding { Path = path, IsFile = isFile, Kind = StringTable.YV() }); return; }
            string fsName = null;
            // An unreadable drive format skips this check; a readable format other than Yv() is
            // reported and ends inspection of that path.
            try { fsName = new DriveInfo(Path.GetPathRoot(path)).DriveFormat; } catch { }
            if (fsName != null && !string.Equals(fsName, StringTable.Yv(), StringComparison.OrdinalIgnoreCase)) { result.Findings.Add(new PermissionFinding { Path = path, IsFile = isFile, Kind = StringTable.YW(), Account = fsName }); return; }
            FileSystemSecurity security = isFile ? File.GetAccessControl(path, AccessControlSections.Access | AccessControlSections.Owner) : Directory.GetAccessControl(path, AccessControlSections.Access | AccessControlSections.Owner);
            string owner = null;
            try { owner = security.GetOwner(typeof(SecurityIdentifier)).Value; } catch { }
            // An owner that cannot be read is reported like an untrusted one, with CachedText49()
            // as the account, and inspection continues with the rules.
            if (owner == null || !trusted(owner, sid)) result.Findings.Add(new PermissionFinding { Path = path, IsFile = isFile, Kind = StringTable.nq(), Account = owner ?? StringTable.CachedText49() });
            AuthorizationRuleCollection rules = security.GetAccessRules(true, true, typeof(SecurityIdentifier));
            for (int i = 0; i < rules.Count; i++)
            {
                FileSystemAccessRule rule = (FileSystemAccessRule)rules[i];
                // Deny rules, inherit-only rules (which do not apply to this object itself),
                // trusted accounts and masks with no bit outside read and execute are all skipped.
                if (rule.AccessControlType != AccessControlType.Allow) continue;
                if ((rule.PropagationFlags & PropagationFlags.InheritOnly) != 0) continue;
                string account = rule.IdentityReference.Value;
                if (trusted(account, sid)) continue;
                // The uint cast keeps a FileSystemRights value with the top bit set from turning
                // negative before expansion.
                int mask = expandGeneric((uint)rule.FileSystemRights);
                if ((mask & ~(FileGenericRead | FileGenericExecute)) == 0) continue;
                // Inherited rules are recorded as YX() without a Rule, because they must be
                // changed where they are defined; only explicit rules get the repairable Yw()
                // kind.
                result.Findings.Add(new PermissionFinding { Path = path, IsFile = isFile, Kind = rule.IsInherited ? StringTable.YX() : StringTable.Yw(), Account = account, Mask = mask, Rule = rule.IsInherited ? null : rule });
            }
        }
        catch (Exception error) { result.Findings.Add(new PermissionFinding { Path = path, IsFile = isFile, Kind = StringTable.Yu(), Account = error.GetType().Name }); }
    }

    /// <summary>
    /// Ordinal match against the current user's SID string and two fixed account values.
    /// </summary>
    private static bool trusted(string account, string sid)
    {
        return string.Equals(account, sid, StringComparison.Ordinal) || account == StringTable.fM() || account == StringTable.fm();
    }

    /// <summary>
    /// Groups repairable findings by path, ignoring case, so each ACL is read and written once.
    /// Paths are processed shortest first, which puts parent folders before what lies below them. A
    /// failed path counts all its findings as failed, and logging errors are swallowed so they
    /// cannot change the counts.
    /// </summary>
    internal static RepairReport RepairFindings(RepairReport result, Action<string> log)
    {
        Dictionary<string, List<PermissionFinding>> bins = new Dictionary<string, List<PermissionFinding>>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < result.Findings.Count; i++)
        {
            PermissionFinding item = result.Findings[i];
            if (!item.Repairable) continue;
            List<PermissionFinding> bin;
            if (!bins.TryGetValue(item.Path, out bin)) bins[item.Path] = bin = new List<PermissionFinding>();
            bin.Add(item);
        }
        List<string> keys = new List<string>(bins.Keys);
        keys.Sort(delegate (string first, string second) { return first.Length.CompareTo(second.Length); });
        for (int i = 0; i < keys.Count; i++)
        {
            string path = keys[i];
            try
            {
                // The first finding's IsFile decides which API handles the whole group for that
                // path.
                if (bins[path][0].IsFile)
                {
                    FileSecurity security = File.GetAccessControl(path, AccessControlSections.Access);
                    // RemoveAccessRuleSpecific removes only an entry that matches the stored rule
                    // exactly, leaving other rules for the same account in place.
                    foreach (PermissionFinding item in bins[path]) security.RemoveAccessRuleSpecific(item.Rule);
                    File.SetAccessControl(path, security);
                }
                else
                {
                    DirectorySecurity security = Directory.GetAccessControl(path, AccessControlSections.Access);
                    foreach (PermissionFinding item in bins[path]) security.RemoveAccessRuleSpecific(item.Rule);
                    Directory.SetAccessControl(path, security);
                }
                result.Repaired += bins[path].Count;
                try { if (log != null) log(StringTable.Yx() + DescribePath(path) + StringTable.YY() + bins[path].Count.ToString()); } catch { }
            }
            catch (Exception error)
            {
                result.Failed += bins[path].Count;
                try { if (log != null) log(StringTable.Yy() + DescribePath(path) + StringTable.Wm() + error.GetType().Name); } catch { }
            }
        }
        // The returned report is a fresh audit. Counters are copied over, and each remaining
        // finding adds one to Failed if repairable, otherwise to Unrepairable; three removed rules
        // and two inherited ones left give Repaired 3, Failed 0, Unrepairable 2.
        RepairReport after = AuditProfilePermissions();
        after.Repaired = result.Repaired;
        after.Failed = result.Failed;
        for (int i = 0; i < after.Findings.Count; i++)
        {
            if (after.Findings[i].Repairable) after.Failed++; else after.Unrepairable++;
        }
        after.Summary = BuildSummary(after);
        return after;
    }

    /// <summary>
    /// No findings give YZ(). Otherwise at most eight findings are shown as Kind@path with :account
    /// and an Nq()-formatted mask when present; with 11 findings the ninth pass appends Yz() and 3,
    /// then stops.
    /// </summary>
    internal static string BuildSummary(RepairReport result)
    {
        if (result.Findings.Count == 0) return StringTable.YZ();
        StringBuilder builder = new StringBuilder();
        int shown = 0;
        for (int i = 0; i < result.Findings.Count; i++)
        {
            if (shown++ >= 8) { builder.Append(StringTable.Yz()).Append(result.Findings.Count - 8); break; }
            if (builder.Length != 0) builder.Append(' ');
            builder.Append(result.Findings[i].Kind).Append('@').Append(DescribePath(result.Findings[i].Path));
            if (result.Findings[i].Account != null) builder.Append(':').Append(result.Findings[i].Account);
            if (result.Findings[i].Mask != 0) builder.Append(StringTable.yA()).Append(result.Findings[i].Mask.ToString(StringTable.Nq()));
        }
        return builder.ToString();
    }

    /// <summary>
    /// Paths outside the profile give ya() and the profile itself gives yB(). Otherwise the result
    /// is yb(), the number of segments below the profile, ea() and the last segment with spaces
    /// turned into '_', so tail R\X\Y gives 3 and Y. Any exception gives CachedText49().
    /// </summary>
    internal static string DescribePath(string path)
    {
        try
        {
            string profile = ProfileOverride ?? folder(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrEmpty(profile) || !path.StartsWith(profile, StringComparison.OrdinalIgnoreCase)) return StringTable.ya();
            string tail = path.Substring(profile.TrimEnd('\\').Length).Trim('\\');
            if (tail.Length == 0) return StringTable.yB();
            string[] segments = tail.Split('\\');
            string leaf = segments[segments.Length - 1];
            // When the last segment contains CachedText152() but does not start with it, the
            // parent segment plus yC() is shown and the count drops by one.
            bool useParent = leaf.Contains(StringTable.CachedText152()) && !leaf.StartsWith(StringTable.CachedText152(), StringComparison.Ordinal);
            return StringTable.yb() + (useParent ? segments.Length - 1 : segments.Length).ToString() + StringTable.ea() + (useParent ? segments[segments.Length - 2] + StringTable.yC() : leaf).Replace(' ', '_');
        }
        catch { return StringTable.CachedText49(); }
    }

    /// <summary>
    /// Each Kind maps to its own text, most with Account between a prefix and a suffix; Yw() and
    /// any unlisted kind fall through to the last line.
    /// </summary>
    internal static string DescribeFinding(PermissionFinding item)
    {
        string kind = item.Kind;
        if (kind == StringTable.YV()) return StringTable.yc();
        if (kind == StringTable.YW()) return StringTable.yD() + item.Account + StringTable.wK();
        if (kind == StringTable.nq()) return StringTable.yd() + item.Account + StringTable.wK();
        if (kind == StringTable.YX()) return StringTable.yE() + item.Account + StringTable.ye();
        if (kind == StringTable.Yu()) return StringTable.yF() + item.Account + StringTable.wK();
        return StringTable.yf() + item.Account + StringTable.yG();
    }
}
