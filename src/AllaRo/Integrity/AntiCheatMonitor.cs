/*
 * Finds top-level Win32 windows belonging to a launched process, the host client and the
 * anti-cheat bootstrapper, and brings them to the foreground, reporting progress through an
 * optional log callback. Each wait loop polls a finder that runs EnumWindows with a small matcher
 * object, whose result field holds the first visible, unowned match. Any match is passed to
 * ActivateWindow. ActivateWindow first tries a plain foreground switch. If that does not stick, it
 * temporarily attaches this thread's input to the foreground and target threads and retries. The
 * anti-cheat watcher also publishes a sanitized title through the shared volatile
 * LastAntiCheatWindowTitle field.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Integrity
{
    internal static class AntiCheatMonitor
    {
        /// <summary>
        /// Relationship code passed to GetWindow; a nonzero result means the window has an owner,
        /// and both finders skip owned windows.
        /// </summary>
        private const uint GwOwner = 4;
        private const int SwShow = 5;
        /// <summary>
        /// Show command used instead of SwShow when the window is minimized, so it is restored
        /// rather than only shown.
        /// </summary>
        private const int SwRestore = 9;
        internal const string HostProcessName = "GarleRen Client";
        internal const string AntiCheatBootstrapperProcessName = "start_protected_game";
        /// <summary>
        /// Volatile so other threads reading the title see the latest value written by the watcher
        /// loop. It starts as the same cached text ReadSafeWindowTitle returns for an empty title.
        /// </summary>
        internal static volatile string LastAntiCheatWindowTitle = App.Strings.StringTable.CachedText180();
        /// <summary>
        /// Callback shape for EnumWindows: returning true continues enumeration, false stops it.
        /// </summary>
        private delegate bool WindowEnumProc(IntPtr hwnd, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int count);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool AllowSetForegroundWindow(uint processId);
        [DllImport("user32.dll")]
        private static extern bool EnumWindows(WindowEnumProc callback, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll")]
        private static extern IntPtr GetWindow(IntPtr hwnd, uint relationship);
        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hwnd);
        [DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hwnd, int commandShow);
        [DllImport("user32.dll")]
        private static extern bool BringWindowToTop(IntPtr hwnd);
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hwnd);
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        private static extern IntPtr SetActiveWindow(IntPtr hwnd);
        [DllImport("user32.dll")]
        private static extern IntPtr SetFocus(IntPtr hwnd);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool AttachThreadInput(uint currentThread, uint foregroundThread, bool attach);
        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        /// <summary>
        /// Lets processId take the foreground. Nonpositive IDs are ignored, and a refused call or
        /// an exception is only logged, never thrown.
        /// </summary>
        internal static void AllowForegroundForProcess(int processId, Action<string> log)
        {
            if (processId <= 0)
                return;
            try
            {
                if (!AllowSetForegroundWindow((uint)processId) && log != null)
                    log(AdminKey.SharedS("4MSx4MSY1Y0EAeC3hQog5Y6q5bWe1bSx24Y84IWC5bWS1sGc1Y6r5bW24PeEAg=="));
            }
            catch (Exception ex)
            {
                if (log != null)
                    log(AdminKey.SharedS("6rS348Sc1aU84oSA5bea27Y35L+cAOq3oeaqhiA=") + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Polls every 250 ms for at most 90 seconds for a visible, unowned window of the process
        /// and tries to activate it. It returns on successful activation, process exit,
        /// cancellation or timeout.
        /// </summary>
        internal static async Task WaitForProcessWindowAsync(Process process, CancellationToken cancellationToken, Action<string> log)
        {
            if (process == null)
                return;
            int processId;
            // Reading Id can throw when the process object has no running process, so that case
            // just ends the wait.
            try { processId = process.Id; }
            catch { return; }
            if (processId <= 0)
                return;

            var stopwatch = Stopwatch.StartNew();
            long usableLoggedAtMilliseconds = -1;
            // Ensures a window that keeps refusing activation is logged once, not on every poll.
            var activationFailureLogged = false;
            try
            {
                while (!cancellationToken.IsCancellationRequested && stopwatch.Elapsed < TimeSpan.FromSeconds(90))
                {
                    // A HasExited failure is treated like an exit and ends the wait.
                    try { if (process.HasExited) return; }
                    catch { return; }

                    var host = FindVisiblePrimaryProcessWindow((uint)processId);
                    if (host != IntPtr.Zero)
                    {
                        if (usableLoggedAtMilliseconds < 0)
                            usableLoggedAtMilliseconds = stopwatch.ElapsedMilliseconds;
                        if (ActivateWindow(host))
                        {
                            if (log != null) log(AdminKey.SharedS("4KSq4u6mIOefpAHqt4pJ9pD8x1RESavlpY9EQJvqk7A="));
                            return;
                        }
                        if (!activationFailureLogged)
                        {
                            activationFailureLogged = true;
                            log?.Invoke(AdminKey.SharedS("4KSq4u6mIOy/nOyQsuS+ueWkiSDpgZzikKQ="));
                        }
                    }

                    // The token is passed to Delay, so cancellation surfaces as
                    // OperationCanceledException, which is caught below and ends the wait quietly.
                    await Task.Delay(250, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                if (log != null) log(AdminKey.SharedS("4KSq4u6mIOil7OyQtua8oibqt4pJ9pD8") + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Polls every 200 ms for up to ten minutes for a HostProcessName window. On the first hit
        /// it attempts activation and returns true whether or not activation worked, logging the
        /// elapsed milliseconds. It returns false on timeout, cancellation or exception.
        /// </summary>
        internal static async Task<bool> WaitForHostWindowAsync(CancellationToken cancellationToken, Action<string> log)
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                while (!cancellationToken.IsCancellationRequested && stopwatch.Elapsed < TimeSpan.FromMinutes(10))
                {
                    var window = FindHostWindow();
                    if (window != IntPtr.Zero)
                    {
                        ActivateWindow(window);
                        if (log != null)
                            log(AdminKey.SharedS("4KSq4u6mIg==") + stopwatch.ElapsedMilliseconds);
                        return true;
                    }
                    await Task.Delay(200, cancellationToken).ConfigureAwait(false);
                }
                if (log != null)
                    log(AdminKey.SharedS("4KSq4u6mIEMN5bSz5LuJ"));
                return false;
            }
            catch (OperationCanceledException) { return false; }
            catch (Exception ex) { if (log != null) log(AdminKey.SharedS("4KSq4u6mIOe7og==") + ex.GetType().Name); return false; }
        }

        /// <summary>
        /// Watches the bootstrapper window for up to ten minutes. Activation is retried on each
        /// poll until one succeeds. After that, polling slows from 200 ms to 2000 ms and activation
        /// is not attempted again.
        /// </summary>
        internal static async Task WatchAntiCheatWindowAsync(CancellationToken cancellationToken, Action<string> log)
        {
            var stopwatch = Stopwatch.StartNew();
            IntPtr lastWindow = IntPtr.Zero;
            string lastTitle = null;
            var activationObserved = false;
            try
            {
                while (!cancellationToken.IsCancellationRequested && stopwatch.Elapsed < TimeSpan.FromMinutes(10))
                {
                    var window = FindVisibleProcessWindow(AntiCheatBootstrapperProcessName);
                    if (window != IntPtr.Zero)
                    {
                        // Short-circuit evaluation skips ActivateWindow entirely once
                        // activationObserved is set.
                        var activated = !activationObserved && ActivateWindow(window);
                        if (activated)
                            activationObserved = true;
                        var title = ReadSafeWindowTitle(window);
                        // Logs only when the handle or the sanitized title changes, compared
                        // ordinally. A new handle with an unchanged title still logs.
                        if (window != lastWindow || !string.Equals(title, lastTitle, StringComparison.Ordinal))
                        {
                            lastWindow = window;
                            lastTitle = title;
                            LastAntiCheatWindowTitle = title;
                            if (log != null)
                                log(AdminKey.SharedS("4ITT8ICd4ITT76Gq44Kqi6qiW4pi2GOmBl+ivuTgg5Y6CCeeJjw==") + title + AdminKey.SharedS("CeaLopkg5rSiCeaZiw==") + (activationObserved ? (activated ? AdminKey.SharedS("6bmI") : AdminKey.SharedS("6bqK")) : AdminKey.SharedS("4oSce6uB"))
                                    + AdminKey.SharedS("CeiHqg5Y646trlaQIHs=") + stopwatch.ElapsedMilliseconds);
                        }
                    }
                    await Task.Delay(activationObserved ? 2000 : 200, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (log != null) log(AdminKey.SharedS("zoSac4KafSDwt4yIWOa2sCHll7k=") + ex.GetType().Name); }
        }

        private static IntPtr FindHostWindow()
        {
            return FindVisibleProcessWindow(HostProcessName);
        }

        /// <summary>
        /// Keeps letters, digits, space and - _ . : ( ) and turns every other character into an
        /// underscore, stopping at 80 characters. For example, "Game/Setup!" becomes "Game_Setup_".
        /// An empty or unreadable title returns one cached text, and an exception returns a
        /// different one.
        /// </summary>
        internal static string ReadSafeWindowTitle(IntPtr window)
        {
            try
            {
                // GetWindowText truncates titles longer than this 256-character buffer.
                var text = new StringBuilder(256);
                if (GetWindowText(window, text, text.Capacity) <= 0)
                    return App.Strings.StringTable.CachedText180();
                var result = new StringBuilder(80);
                var source = text.ToString();
                for (int i = 0; i < source.Length; i++)
                {
                    char c = source[i];
                    // Checked before appending, so the result is at most exactly 80 characters.
                    if (result.Length >= 80)
                        break;
                    if (char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_' || c == '.' || c == ':' || c == '(' || c == ')')
                        result.Append(c);
                    else
                        result.Append('_');
                }
                return result.ToString();
            }
            catch { return App.Strings.StringTable.CachedText97(); }
        }

        private static IntPtr FindVisibleProcessWindow(string processName)
        {
            // Restricting matches to this process's session means a same-named process in another
            // logged-on session is ignored.
            var found = new ProcessNameWindowFinder { processName = processName, ownSession = Process.GetCurrentProcess().SessionId, result = IntPtr.Zero };
            EnumWindows(found.MatchProcessName, IntPtr.Zero);
            return found.result;
        }

        /// <summary>
        /// Example: a window of process 1234 with expected ID 1234 that is visible and unowned
        /// gives true. An expected ID of 0 never matches, so a lookup with pid 0 always fails.
        /// </summary>
        internal static bool IsExpectedWindow(uint processId, uint expectedProcessId, bool visible, bool hasOwner)
        {
            return expectedProcessId != 0 && processId == expectedProcessId && visible && !hasOwner;
        }

        private static IntPtr FindVisiblePrimaryProcessWindow(uint expectedProcessId)
        {
            var found = new ProcessIdWindowFinder { expectedProcessId = expectedProcessId, result = IntPtr.Zero };
            EnumWindows(found.MatchProcessId, IntPtr.Zero);
            return found.result;
        }

        /// <summary>
        /// Returns whether the target actually ended up as the foreground window, not merely
        /// whether the calls were made.
        /// </summary>
        private static bool ActivateWindow(IntPtr window)
        {
            if (window == IntPtr.Zero)
                return false;

            ShowWindowAsync(window, IsIconic(window) ? SwRestore : SwShow);
            BringWindowToTop(window);
            SetForegroundWindow(window);
            // When the plain attempt already works, this returns before any thread attachment
            // happens.
            if (GetForegroundWindow() == window)
                return true;

            var foreground = GetForegroundWindow();
            var currentThread = GetCurrentThreadId();
            // With no foreground window the thread stays 0, and the attach for it is skipped.
            var foregroundThread = foreground == IntPtr.Zero ? 0 : GetWindowThreadProcessId(foreground, out _);
            var targetThread = GetWindowThreadProcessId(window, out _);
            bool foregroundAttached = false;
            bool targetAttached = false;
            try
            {
                // Attaching this thread's input to the foreground and target threads lets the
                // focus calls below act across threads. A thread is never attached to itself.
                if (foregroundThread != 0 && foregroundThread != currentThread)
                    foregroundAttached = AttachThreadInput(currentThread, foregroundThread, true);
                if (targetThread != 0 && targetThread != currentThread)
                    targetAttached = AttachThreadInput(currentThread, targetThread, true);
                BringWindowToTop(window);
                SetForegroundWindow(window);
                SetActiveWindow(window);
                SetFocus(window);
                return GetForegroundWindow() == window;
            }
            finally
            {
                // Only attachments that succeeded are undone, in reverse order, inside finally so
                // input queues are not left joined after an exception.
                if (targetAttached)
                    AttachThreadInput(currentThread, targetThread, false);
                if (foregroundAttached)
                    AttachThreadInput(currentThread, foregroundThread, false);
            }
        }

        /// <summary>
        /// EnumWindows state for a name match: result keeps the first match, and returning false
        /// stops enumeration there.
        /// </summary>
        private sealed class ProcessNameWindowFinder
        {
            public int ownSession;
            public string processName;
            public IntPtr result;
            internal bool MatchProcessName(IntPtr hwnd, IntPtr lParam)
            {
                uint pid;
                GetWindowThreadProcessId(hwnd, out pid);
                // Windows without a process ID, hidden windows and owned windows are passed over.
                if (pid == 0 || !IsWindowVisible(hwnd) || GetWindow(hwnd, GwOwner) != IntPtr.Zero)
                    return true;
                try
                {
                    // GetProcessById throws if the process has gone. That is swallowed and
                    // enumeration continues, and each Process object is disposed after the check.
                    using (var process = Process.GetProcessById((int)pid))
                    {
                        if (process.SessionId == ownSession &&
                            string.Equals(process.ProcessName, processName, StringComparison.OrdinalIgnoreCase))
                        {
                            result = hwnd;
                            return false;
                        }
                    }
                }
                catch { }
                return true;
            }
        }

        private sealed class ProcessIdWindowFinder
        {
            public uint expectedProcessId;
            public IntPtr result;
            /// <summary>
            /// Same early-stop pattern as the name finder, but the test is delegated to
            /// IsExpectedWindow so both use one rule.
            /// </summary>
            internal bool MatchProcessId(IntPtr hwnd, IntPtr lParam)
            {
                uint pid;
                GetWindowThreadProcessId(hwnd, out pid);
                if (IsExpectedWindow(pid, expectedProcessId, IsWindowVisible(hwnd), GetWindow(hwnd, GwOwner) != IntPtr.Zero))
                {
                    result = hwnd;
                    return false;
                }
                return true;
            }
        }
    }
}
