/*
 * Keeps the game's windows excluded from screen capture unless the session server's policy allowed
 * capture. On its first call, StartGuard records the calling thread as the game thread. It then
 * starts a background loop that every 500 ms finds that thread's windows of class "LWJGL", tries
 * to set a display affinity on each, and audits the windows already recorded. Windows whose
 * affinity was applied and read back are kept in protectedWindows; failed ones wait in
 * pendingSince with their first failure time, and their last Win32 error goes to lastErrors. When
 * the audit reports a lost or missing affinity, OnAffinityLost logs it and, unless exitSuppressed
 * is set, reports it and exits with code 89.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;

namespace AntiCheat
{
    internal static class WindowCaptureGuard {
    private const uint WdaMonitor = 1u; // WDA_MONITOR
    private const uint WdaExcludeFromCapture = 17u; // WDA_EXCLUDEFROMCAPTURE
    private const int RetryLimit = 5;
    private const int ScanIntervalMs = 500;
    /// <summary>
    /// readFailures must reach 3 before a failing affinity read is reported.
    /// </summary>
    private const int MaxReadFailures = 3;
    /// <summary>
    /// A window that cannot be protected is tolerated for 2000 ms from its first failure.
    /// </summary>
    private const int GracePeriodMs = 2000;
    private const int DenialWindowCapture = 89; // DENIAL_WINDOW_CAPTURE
    private const string LwjglClassName = "LWJGL";
    private static Action<string> logger;
    /// <summary>
    /// Set from the thread that first calls StartGuard, so that call has to come from the thread
    /// that owns the game window.
    /// </summary>
    private static uint gameThreadId;
    /// <summary>
    /// Swapped to 1 with Interlocked, so only the first StartGuard call does anything.
    /// </summary>
    private static int started;
    /// <summary>
    /// Makes sure the success message is logged at most once per process.
    /// </summary>
    private static int announced;
    /// <summary>
    /// One counter is shared by all protected windows, and any successful read resets it to zero.
    /// </summary>
    private static int readFailures;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint affinity);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetWindowDisplayAffinity(IntPtr hWnd, out uint affinity);

    private static readonly object syncRoot = new object();
    private static readonly Dictionary<IntPtr, uint> protectedWindows = new Dictionary<IntPtr, uint>();
    private static readonly Dictionary<IntPtr, long> pendingSince = new Dictionary<IntPtr, long>();
    private static volatile bool captureAllowed;
    internal static volatile bool exitSuppressed;
    private static readonly Dictionary<IntPtr, int> lastErrors = new Dictionary<IntPtr, int>();

    [DllImport("user32.dll")]
    private static extern bool EnumThreadWindows(uint threadId, EnumWindowsProc callback, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(IntPtr hWnd);

    [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr hWnd, StringBuilder className, int maxCount);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    internal static void AllowCapture() {
        captureAllowed = true;
    }

    internal static bool IsCaptureAllowed {
        get { return captureAllowed; }
    }

    internal static void StartGuard(Action<string> log) {
        if (Interlocked.Exchange(ref started, 1) != 0) {
            return;
        }
        logger = log;
        // If capture was allowed before the first call, no monitor thread is ever started, and
        // later calls return early because of started.
        if (captureAllowed) {
            try {
                if (log != null) {
                    log("[WelsalioHost] game window stays capturable: stream account policy of the session server.");
                }
            } catch {
            }
            return;
        }
        try {
            gameThreadId = GetCurrentThreadId();
            new Thread(MonitorLoop) { IsBackground = true, Name = "GarleRen game window capture" }.Start();
        } catch {
        }
    }

    private static void MonitorLoop() {
        var windows = new List<IntPtr>();
        // The callback is created once and reused on every pass; it only collects matching handles
        // into the shared list.
        var callback = new EnumWindowsProc((IntPtr hWnd, IntPtr lParam) => {
            if (IsLwjglWindow(hWnd)) windows.Add(hWnd);
            return true;
        });
        // The loop never ends; its thread is a background thread, and exceptions in a pass are
        // swallowed so the next pass still runs.
        while (true) {
            try {
                windows.Clear();
                EnumThreadWindows(gameThreadId, callback, IntPtr.Zero);
                foreach (var h in windows) {
                    TryExcludeWindow(h);
                }
                var cause = CheckProtectedWindows();
                if (cause != null) {
                    OnAffinityLost(cause);
                }
            } catch {
            }
            Thread.Sleep(ScanIntervalMs);
        }
    }

    /// <summary>
    /// Returns a status string: "allowed", "no_window", "already", "applied_0x…",
    /// "failed_w&lt;error&gt;" or "exception". Callers look only for the "applied" prefix.
    /// </summary>
    internal static string TryExcludeWindow(IntPtr hWnd) {
        try {
            if (captureAllowed) {
                return "allowed";
            }
            if (hWnd == IntPtr.Zero || !IsWindow(hWnd)) {
                return "no_window";
            }
            lock (syncRoot) {
                if (protectedWindows.ContainsKey(hWnd)) {
                    return "already";
                }
            }
            int error = 0;
            // Exclude-from-capture (0x11) is tried first and monitor-only (0x1) second. If 0x11 is
            // rejected but 0x1 sets and reads back, the result is "applied_0x1".
            uint[] affinities = new uint[]
            {
                WdaExcludeFromCapture,
                WdaMonitor
            };
            foreach (uint affinity in affinities) {
                if (!SetWindowDisplayAffinity(hWnd, affinity)) {
                    error = Marshal.GetLastWin32Error();
                } else {
                    uint current;
                    // A set that reads back a different value counts as a failure, and the loop
                    // moves on to the next affinity.
                    if (!GetWindowDisplayAffinity(hWnd, out current) || current != affinity) {
                        error = Marshal.GetLastWin32Error();
                    } else {
                        lock (syncRoot) {
                            protectedWindows[hWnd] = affinity;
                            pendingSince.Remove(hWnd);
                            lastErrors.Remove(hWnd);
                        }
                        if (Interlocked.Exchange(ref announced, 1) == 0 && logger != null) {
                            logger("[WelsalioHost] game window excluded from screen capture. affinity=0x" + affinity.ToString("x"));
                        }
                        return "applied_0x" + affinity.ToString("x");
                    }
                }
            }
            lock (syncRoot) {
                // Only the first failure time is kept, so the grace period runs from the first
                // failure, not the latest retry.
                if (!pendingSince.ContainsKey(hWnd)) {
                    pendingSince[hWnd] = Environment.TickCount;
                }
                lastErrors[hWnd] = error;
            }
            return "failed_w" + error.ToString();
        } catch {
            return "exception";
        }
    }

    /// <summary>
    /// Audits recorded windows and returns a cause string, or null when nothing is wrong. Both maps
    /// are copied under the lock and walked without it, because TryExcludeWindow takes the same
    /// lock.
    /// </summary>
    internal static string CheckProtectedWindows() {
        if (captureAllowed) {
            return null;
        }
        List<KeyValuePair<IntPtr, uint>> list;
        List<KeyValuePair<IntPtr, long>> list2;
        lock (syncRoot) {
            list = new List<KeyValuePair<IntPtr, uint>>(protectedWindows);
            list2 = new List<KeyValuePair<IntPtr, long>>(pendingSince);
        }
        foreach (KeyValuePair<IntPtr, long> keyValuePair in list2) {
            if (!IsWindow(keyValuePair.Key)) {
                lock (syncRoot) {
                    pendingSince.Remove(keyValuePair.Key);
                    lastErrors.Remove(keyValuePair.Key);
                }
            } else {
                // A pending window is retried first. If it first failed at tick 10000 and still
                // fails at 12100, then 2100 >= 2000 and it is reported with its last error. A
                // window that succeeds here leaves this snapshot, so its affinity is first checked
                // on the next pass.
                if (!TryExcludeWindow(keyValuePair.Key).StartsWith("applied", StringComparison.Ordinal) && Environment.TickCount - (int)keyValuePair.Value >= GracePeriodMs) {
                    int error;
                    lock (syncRoot) {
                        lastErrors.TryGetValue(keyValuePair.Key, out error);
                    }
                    return "unprotected_w" + error.ToString();
                }
            }
        }
        foreach (KeyValuePair<IntPtr, uint> keyValuePair2 in list) {
            if (!IsWindow(keyValuePair2.Key)) {
                lock (syncRoot) {
                    protectedWindows.Remove(keyValuePair2.Key);
                }
            } else {
                uint current;
                if (!GetWindowDisplayAffinity(keyValuePair2.Key, out current)) {
                    int readError = Marshal.GetLastWin32Error();
                    // A failed read on a window that has since closed removes the window instead
                    // of counting as a failure.
                    if (!IsWindow(keyValuePair2.Key)) {
                        lock (syncRoot) {
                            protectedWindows.Remove(keyValuePair2.Key);
                        }
                    } else if (Interlocked.Increment(ref readFailures) >= MaxReadFailures) {
                        return "read_failed_w" + readError.ToString();
                    }
                } else {
                    Interlocked.Exchange(ref readFailures, 0);
                    // An affinity that differs from the one applied is reported at once, for
                    // example "changed_0x0_expected_0x11".
                    if (current != keyValuePair2.Value) {
                        return "changed_0x" + current.ToString("x") + "_expected_0x" + keyValuePair2.Value.ToString("x");
                    }
                }
            }
        }
        return null;
    }

    internal static int ProtectedWindowCount {
        get {
            lock (syncRoot) {
                return protectedWindows.Count;
            }
        }
    }

    /// <summary>
    /// Logs the cause, then, unless exitSuppressed is set, sends a report and forces the process to
    /// exit.
    /// </summary>
    private static void OnAffinityLost(string cause) {
        try {
            logger?.Invoke("GarleRen Security: [capture_affinity_lost] " + cause);
        } catch {
        }
        if (exitSuppressed) {
            return;
        }
        try {
            // Errors while reporting are swallowed, so the forced exit still runs.
            Integrity.ReportClient.SendReport("capture_affinity_lost", null, logger, 2500);
        } catch {
        }
        ProcessGuard.ForceExit(DenialWindowCapture);
    }

    /// <summary>
    /// The class name is read into a 64-character buffer and must equal "LWJGL" exactly, case
    /// included.
    /// </summary>
    private static bool IsLwjglWindow(IntPtr hWnd) {
        var sb = new StringBuilder(64);
        return GetClassName(hWnd, sb, sb.Capacity) > 0 && String.Equals(sb.ToString(), LwjglClassName, StringComparison.Ordinal);
    }
    }
}
