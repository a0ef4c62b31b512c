/*
 * Builds a diagnostic snapshot of a Windows service. It reads the service's state, exit codes and
 * process id from the Service Control Manager, and recent matching entries from two event logs.
 * ProbeWithLookBack creates an instance whose fields start at placeholder values, then runs
 * collect on a worker task (status, then events, then crashes) and waits at most four seconds. Any
 * text field still at its placeholder after a timeout gets a timeout marker, while the worker may
 * keep writing. BuildReport, ExitCodeText and NeedsRepair turn the snapshot into text, and
 * PickLaunchMessage chooses a launch error message, also checking for other copies running in the
 * same session.
 */
namespace Integrity;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using App.Strings;

/// <summary>
/// Koordinatör hizmetinin durumunu Servis Denetim Yöneticisi'nden, son olaylarını ve çökmelerini
/// olay günlüklerinden okur; okuma 4sn içinde bitmezse eksik alanlar zaman aşımı olarak işaretlenir.
/// </summary>
internal sealed class CoordinatorStatus
{
    internal const string ServiceName = "GarleRenCoordinator";
    internal static volatile CoordinatorStatus LastFailure;

    /// <summary>
    /// Passing null for machine and database opens the local machine's active services database;
    /// SetLastError lets callers read the failure code through Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr OpenSCManagerW(string machine, string database, uint access);
    /// <summary>
    /// Upper bound on the wait in ProbeWithLookBack; when it passes the collecting task is not
    /// cancelled and can still assign fields afterwards.
    /// </summary>
    private const int ReadLimitMilliseconds = 4000;
    /// <summary>Olay günlüğünde ne kadar geriye bakılıyor: son 30 dakika.</summary>
    private const int EventLookBackMinutes = 30;
    /// <summary>Olay günlüğünü geriye doğru tararken dolaşılan en fazla kayıt sayısı.</summary>
    private const int EventScanLimit = 400;
    /// <summary>Raporlanan en fazla olay sayısı.</summary>
    private const int EventReportLimit = 4;
    /// <summary>
    /// SC_MANAGER_CONNECT and SERVICE_QUERY_STATUS are the only rights requested, and info level 0
    /// is SC_STATUS_PROCESS_INFO, which fills ServiceStatusProcess.
    /// </summary>
    private const uint ScManagerConnect = 0x0001;
    private const uint ServiceQueryStatus = 0x0004;
    private const int ScStatusProcessInfo = 0;
    internal const string NoOrdinaryTokenSession = "Bu Windows oturumunda Kullanıcı Hesabı Denetimi (UAC) kapalı ya da yerleşik Administrator hesabı kullanılıyor; GarleRen güvenlik hizmeti böyle bir oturumu kabul etmez.\n\nÇözüm: Başlat menüsünde \"Kullanıcı Hesabı Denetimi ayarlarını değiştir\" yazın, kaydırıcıyı en alttaki \"Hiçbir zaman bildirme\" konumundan yukarı alın ve bilgisayarı yeniden başlatın. Yerleşik Administrator hesabındaysanız standart bir kullanıcı hesabıyla oturum açın.";
    internal const string AnotherSessionText = "Bu bilgisayarda GarleRen zaten açık: başka bir Launcher penceresi ya da çalışan bir oyun var. Aynı anda yalnız bir oturum açılabilir; önce açık olan oyunu ve diğer Launcher penceresini kapatın, sonra yeniden deneyin.";

    /// <summary>
    /// Mirrors SERVICE_STATUS_PROCESS field for field: nine sequential uints, 36 bytes, which is
    /// the size passed to QueryServiceStatusEx through Marshal.SizeOf.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct ServiceStatusProcess
    {
        public uint ServiceType;
        public uint CurrentState;
        public uint ControlsAccepted;
        public uint Win32ExitCode;
        public uint ServiceSpecificExitCode;
        public uint CheckPoint;
        public uint WaitHint;
        public uint ProcessId;
        public uint ServiceFlags;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr OpenServiceW(IntPtr scm, string serviceName, uint desired);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool QueryServiceStatusEx(IntPtr service, int infoLevel, ref ServiceStatusProcess status, int size, out int needed);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool CloseServiceHandle(IntPtr handle);

    /// <summary>
    /// Known becomes true only after QueryServiceStatusEx succeeds; until then State stays 0, the
    /// exit codes and process id stay -1, and Status holds either the placeholder or an error text.
    /// </summary>
    internal bool Known { get; private set; }
    internal string Status { get; private set; }
    internal int State { get; private set; }
    internal long Win32Exit { get; private set; }
    internal long SpecificExit { get; private set; }
    internal int ProcessId { get; private set; }
    internal string Events { get; private set; }
    internal string Crash { get; private set; }

    /// <summary>
    /// Each text field starts at the yg() placeholder and each number at -1, so ProbeWithLookBack
    /// and BuildReport can tell which fields the worker never reached.
    /// </summary>
    private CoordinatorStatus()
    {
        Status = StringTable.yg();
        Win32Exit = -1;
        SpecificExit = -1;
        ProcessId = -1;
        Events = StringTable.yg();
        Crash = StringTable.yg();
    }

    internal static CoordinatorStatus Probe() { return ProbeWithLookBack(EventLookBackMinutes); }

    /// <summary>
    /// True only when the query succeeded and the state name is neither the one for state 4
    /// (running) nor state 2 (start pending); a failed query gives false because nothing is known.
    /// </summary>
    internal bool NeedsRepair
    {
        get { return Known && Status != StringTable.yH() && Status != StringTable.yh(); }
    }

    internal static CoordinatorStatus ProbeWithLookBack(int lookBackMinutes)
    {
        CoordinatorStatus facts = new CoordinatorStatus();
        try
        {
            // Wait returns false once 4000 ms pass without collect finishing; an exception
            // escaping the task arrives here wrapped and is handled by the catch below.
            if (!Task.Run(() => facts.collect(lookBackMinutes)).Wait(ReadLimitMilliseconds))
            {
                // Only fields still at the placeholder are replaced, so a status read in one
                // second followed by a stuck event scan keeps its real Status and only Events is
                // marked. Crash is left alone, and BuildReport skips it while it holds the
                // placeholder.
                if (facts.Status == StringTable.yg()) facts.Status = StringTable.XN();
                if (facts.Events == StringTable.yg()) facts.Events = StringTable.XN();
            }
        }
        catch (Exception error)
        {
            // The exception type name stands in for the status only if nothing was read before the
            // failure.
            if (facts.Status == StringTable.yg()) facts.Status = error.GetType().Name;
        }
        return facts;
    }

    private void collect(int lookBackMinutes)
    {
        // Status is read first, so a slow event log scan cannot keep it from being filled before
        // the timeout.
        readStatus();
        readEvents(lookBackMinutes);
        readCrashes();
    }

    private void readStatus()
    {
        IntPtr manager = IntPtr.Zero, service = IntPtr.Zero;
        try
        {
            manager = OpenSCManagerW(null, null, ScManagerConnect);
            // Each failure path stores a prefix plus the Win32 error code and returns early,
            // leaving Known false.
            if (manager == IntPtr.Zero) { Status = StringTable.yI() + Marshal.GetLastWin32Error().ToString(CultureInfo.InvariantCulture); return; }
            service = OpenServiceW(manager, StringTable.yi(), ServiceQueryStatus);
            // Error 1060 (ERROR_SERVICE_DOES_NOT_EXIST) gets its own text with no code; any other
            // error code is appended to the yJ() prefix.
            if (service == IntPtr.Zero) { int code = Marshal.GetLastWin32Error(); Status = code == 1060 ? StringTable.yj() : StringTable.yJ() + code.ToString(CultureInfo.InvariantCulture); return; }
            ServiceStatusProcess info = new ServiceStatusProcess();
            int needed;
            if (!QueryServiceStatusEx(service, ScStatusProcessInfo, ref info, Marshal.SizeOf(typeof(ServiceStatusProcess)), out needed)) { Status = StringTable.yK() + Marshal.GetLastWin32Error().ToString(CultureInfo.InvariantCulture); return; }
            // The exit codes are uints widened into longs, so values above the int range stay
            // positive.
            Known = true;
            State = (int)info.CurrentState;
            Status = stateName(info.CurrentState);
            Win32Exit = info.Win32ExitCode;
            SpecificExit = info.ServiceSpecificExitCode;
            ProcessId = (int)info.ProcessId;
            return;
        }
        catch (Exception error) { Status = error.GetType().Name; return; }
        finally
        {
            // The finally block runs after each early return too; the service handle is closed
            // before the manager handle it was opened from.
            if (service != IntPtr.Zero) CloseServiceHandle(service);
            if (manager != IntPtr.Zero) CloseServiceHandle(manager);
        }
    }

    /// <summary>
    /// Maps the SERVICE_STATUS CurrentState values 1 to 7 (stopped through paused) to display
    /// names; any other value gets the yN() prefix plus the number, so 9 becomes yN() followed by
    /// "9".
    /// </summary>
    private static string stateName(uint state)
    {
        switch (state)
        {
            case 1: return StringTable.yk();
            case 2: return StringTable.yh();
            case 3: return StringTable.yL();
            case 4: return StringTable.yH();
            case 5: return StringTable.yl();
            case 6: return StringTable.yM();
            case 7: return StringTable.ym();
            default: return StringTable.yN() + state.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Walks the yn() log from newest to oldest, keeping entries from source yO() whose message
    /// mentions yi() or yo(). Each kept entry becomes event id, separator, age in seconds and
    /// suffix.
    /// </summary>
    private void readEvents(int lookBackMinutes)
    {
        try
        {
            List<string> found = new List<string>();
            // The look-back is clamped to 1 through 1440 minutes, so 0 becomes one minute and 5000
            // becomes one day.
            DateTime since = DateTime.Now.AddMinutes(-Math.Max(1, Math.Min(1440, lookBackMinutes)));
            using (EventLog log = new EventLog(StringTable.yn()))
            {
                EventLogEntryCollection entries = log.Entries;
                // The loop ends at the start of the log, after 400 entries or at four matches; the
                // break below also ends it at the first entry older than the window, which relies
                // on entries being stored in time order.
                for (int i = entries.Count - 1, scanned = 0; i >= 0 && scanned < EventScanLimit && found.Count < EventReportLimit; i--, scanned++)
                {
                    EventLogEntry entry = entries[i];
                    if (entry.TimeGenerated < since) break;
                    if (!string.Equals(entry.Source, StringTable.yO(), StringComparison.OrdinalIgnoreCase)) continue;
                    string message;
                    // When Message cannot be read the text is treated as empty, so the entry fails
                    // the match below and is skipped.
                    try { message = entry.Message ?? string.Empty; }
                    catch { message = string.Empty; }
                    if (message.IndexOf(StringTable.yi(), StringComparison.OrdinalIgnoreCase) < 0 && message.IndexOf(StringTable.yo(), StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // The low 16 bits of InstanceId are the event id shown in Event Viewer,
                    // without the qualifier bits.
                    long code = entry.InstanceId & 0xFFFF;
                    // Age is clamped to 0 through 999999 seconds, so an entry dated in the future
                    // shows 0 and the number never exceeds six digits.
                    int seconds = (int)Math.Max(0, Math.Min(999999, (DateTime.Now - entry.TimeGenerated).TotalSeconds));
                    found.Add(code.ToString(CultureInfo.InvariantCulture) + StringTable.PF() + seconds.ToString(CultureInfo.InvariantCulture) + StringTable.yP());
                }
            }
            // No matches give CachedText69(); any failure, such as a missing log or denied access,
            // gives CachedText58() plus the exception type.
            Events = found.Count == 0 ? StringTable.CachedText69() : string.Join(StringTable.yp(), found.ToArray());
        }
        catch (Exception error) { Events = StringTable.CachedText58() + error.GetType().Name; }
    }

    /// <summary>
    /// Same backward scan over the fQ() log, but for 24 hours, up to 1600 entries and two matches.
    /// Only event id 1000 from source yQ() counts, and only with at least eight replacement strings
    /// and a first string equal to yq().
    /// </summary>
    private void readCrashes()
    {
        try
        {
            List<string> found = new List<string>();
            DateTime since = DateTime.Now.AddHours(-24);
            using (EventLog log = new EventLog(StringTable.fQ()))
            {
                EventLogEntryCollection entries = log.Entries;
                for (int i = entries.Count - 1, scanned = 0; i >= 0 && scanned < 1600 && found.Count < 2; i--, scanned++)
                {
                    EventLogEntry entry = entries[i];
                    if (entry.TimeGenerated < since) break;
                    if ((entry.InstanceId & 0xFFFF) != 1000 || !string.Equals(entry.Source, StringTable.yQ(), StringComparison.OrdinalIgnoreCase)) continue;
                    string[] fields;
                    try { fields = entry.ReplacementStrings ?? new string[0]; }
                    catch { continue; }
                    if (fields.Length < 8 || !string.Equals(fields[0], StringTable.yq(), StringComparison.OrdinalIgnoreCase)) continue;
                    int seconds = (int)Math.Max(0, Math.Min(999999, (DateTime.Now - entry.TimeGenerated).TotalSeconds));
                    // Replacement strings 3, 7 and 6 are cut to 48, 20 and 12 characters, so each
                    // record has a bounded length and holds only letters, digits, dots and
                    // underscores.
                    found.Add(mask(fields[3], 48) + StringTable.yR() + mask(fields[7], 20) + StringTable.yr() + mask(fields[6], 12) + StringTable.PF() + seconds.ToString(CultureInfo.InvariantCulture) + StringTable.yP());
                }
            }
            Crash = found.Count == 0 ? StringTable.CachedText69() : string.Join(StringTable.yp(), found.ToArray());
        }
        catch (Exception error) { Crash = StringTable.CachedText58() + error.GetType().Name; }
    }

    /// <summary>
    /// Copies at most limit characters and turns anything but letters, digits, '.' and '_' into
    /// '_'. For example, "a b:c" with limit 4 gives "a_b_". Null or empty input gives
    /// CachedText69() instead of an empty string.
    /// </summary>
    private static string mask(string text, int limit)
    {
        StringBuilder builder = new StringBuilder();
        string value = text ?? string.Empty;
        for (int i = 0; i < value.Length && builder.Length < limit; i++)
        {
            char c = value[i];
            builder.Append((char.IsLetterOrDigit(c) || c == '.' || c == '_') ? c : '_');
        }
        return builder.Length == 0 ? StringTable.CachedText69() : builder.ToString();
    }

    /// <summary>
    /// Exit codes and the process id are added only when Known, since otherwise they are -1. Events
    /// is always appended. Crash is appended only when it holds matches, not the empty marker or
    /// the placeholder a timeout leaves behind.
    /// </summary>
    internal string BuildReport()
    {
        StringBuilder text = new StringBuilder(Status);
        if (Known)
        {
            text.Append(StringTable.yS()).Append(Win32Exit.ToString(CultureInfo.InvariantCulture));
            text.Append(StringTable.ys()).Append(SpecificExit.ToString(StringTable.Nq(), CultureInfo.InvariantCulture));
            text.Append(StringTable.yT()).Append(ProcessId.ToString(CultureInfo.InvariantCulture));
        }
        text.Append(StringTable.yt()).Append(Events);
        if (!string.IsNullOrEmpty(Crash) && Crash != StringTable.CachedText69() && Crash != StringTable.yg()) text.Append(StringTable.yU()).Append(Crash);
        return text.ToString();
    }

    /// <summary>
    /// Empty when nothing is known or both codes are 0. Win32 code 1066
    /// (ERROR_SERVICE_SPECIFIC_ERROR) means the real code is in SpecificExit, so Win32Exit 1066
    /// with SpecificExit 5 shows yV() plus 5 formatted with Nq().
    /// </summary>
    internal string ExitCodeText()
    {
        if (!Known || (Win32Exit == 0 && SpecificExit == 0)) return string.Empty;
        if (Win32Exit != 1066) return StringTable.yu() + Win32Exit.ToString(CultureInfo.InvariantCulture);
        return StringTable.yV() + SpecificExit.ToString(StringTable.Nq(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Any yv() process in the caller's Windows session answers true at once, but qv() processes
    /// count only from two upward, since the calling process may be one of them. Processes whose
    /// SessionId cannot be read are ignored, and an overall failure gives false.
    /// </summary>
    internal static bool IsAnotherSessionRunning()
    {
        try
        {
            int session;
            using (Process self = Process.GetCurrentProcess()) session = self.SessionId;
            foreach (Process process in Process.GetProcessesByName(StringTable.yv()))
            {
                // The using block disposes every Process object returned, including the ones from
                // other sessions.
                using (process)
                {
                    try { if (process.SessionId == session) return true; }
                    catch { }
                }
            }
            int copies = 0;
            foreach (Process process in Process.GetProcessesByName(StringTable.qv()))
            {
                using (process)
                {
                    try { if (process.SessionId == session) copies++; }
                    catch { }
                }
            }
            return copies > 1;
        }
        catch { return false; }
    }

    /// <summary>
    /// Checks in priority order: the yW() phase with loweredInstance set, then another running
    /// session, then a known state other than the yH() one. That state is shown with its exit code
    /// and a hint chosen by NeedsRepair. Otherwise the caller's message comes back unchanged.
    /// </summary>
    internal static string PickLaunchMessage(string phase, CoordinatorStatus facts, bool loweredInstance, string message)
    {
        if (phase == StringTable.yW() && loweredInstance) return StringTable.yw();
        if (IsAnotherSessionRunning()) return StringTable.yX();
        if (facts != null && facts.Known && facts.Status != StringTable.yH()) return StringTable.yx() + facts.Status + facts.ExitCodeText() + StringTable.yY() + (facts.NeedsRepair ? StringTable.yZ() : StringTable.yy());
        return message;
    }
}
