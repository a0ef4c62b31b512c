using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using App.Strings;

namespace Integrity
{
    /// <summary>
    /// The facts of the host process that decide the lowered relaunch, and the relaunch itself:
    /// an elevated launcher starts itself again with the token of the user's desktop shell.
    /// </summary>
    internal static class HostEnvironment
    {
        private const int TokenElevationType = 18;
        private const int ElevationTypeFull = 2;
        private const int ElevationTypeLimited = 3;
        private const uint ProcessQueryLimitedInformation = 0x1000;
        private const uint TokenDuplicate = 0x2;
        // TOKEN_ASSIGN_PRIMARY | TOKEN_DUPLICATE | TOKEN_QUERY | TOKEN_ADJUST_DEFAULT | TOKEN_ADJUST_SESSIONID
        private const uint PrimaryTokenAccess = 0x18B;
        private const int SecurityImpersonation = 2;
        private const int TokenPrimary = 1;

        private static int elevationType;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct StartupInfo
        {
            public int cb;
            public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessInformation
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr GetShellWindow();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, uint processId);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attributes, int level, int type, out IntPtr newToken);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessWithTokenW(IntPtr token, uint logonFlags, string application, StringBuilder commandLine,
            uint creationFlags, IntPtr environment, string currentDirectory, ref StartupInfo startup, out ProcessInformation information);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>The same flag as ShellLauncher's: this instance runs on the lowered token.</summary>
        internal static bool IsLoweredInstance => ShellLauncher.IsLoweredInstance;

        /// <summary>
        /// Reads the token's elevation type once, before the precheck and any relaunch. A limited
        /// (UAC-filtered) token is the lowered instance, whose installer start goes through the shell.
        /// </summary>
        internal static void ReadElevationType()
        {
            int type;
            elevationType = LaunchPrecheck.TryReadToken(TokenElevationType, out type) ? type : 0;
            ShellLauncher.IsLoweredInstance = elevationType == ElevationTypeLimited;
        }

        /// <summary>
        /// True when this instance is elevated through UAC (TokenElevationTypeFull): only then does
        /// the same user hold a lowered token that a relaunch can start with.
        /// </summary>
        internal static bool IsUacElevated()
        {
            return elevationType == ElevationTypeFull;
        }

        /// <summary>
        /// Starts this executable with the desktop shell's token. Returns true only if a process
        /// was started; the caller then exits this instance.
        /// </summary>
        internal static bool RelaunchLowered(Action<string> log)
        {
            IntPtr process = IntPtr.Zero, shellToken = IntPtr.Zero, token = IntPtr.Zero;
            try
            {
                string path = Assembly.GetExecutingAssembly().Location;
                // A quote in the path could split the command line, so such a path is refused.
                if (string.IsNullOrEmpty(path) || path.IndexOf('"') >= 0 || !File.Exists(path))
                    return false;
                uint shellProcessId;
                IntPtr shell = GetShellWindow();
                if (shell == IntPtr.Zero || GetWindowThreadProcessId(shell, out shellProcessId) == 0 || shellProcessId == 0)
                    return Fail(log, 0);
                process = OpenProcess(ProcessQueryLimitedInformation, false, shellProcessId);
                if (process == IntPtr.Zero || !OpenProcessToken(process, TokenDuplicate, out shellToken)
                    || !DuplicateTokenEx(shellToken, PrimaryTokenAccess, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out token))
                    return Fail(log, Marshal.GetLastWin32Error());
                StartupInfo startup = new StartupInfo();
                startup.cb = Marshal.SizeOf(typeof(StartupInfo));
                ProcessInformation started;
                if (!CreateProcessWithTokenW(token, 0, path, new StringBuilder("\"" + path + "\""), 0, IntPtr.Zero, Path.GetDirectoryName(path), ref startup, out started))
                    return Fail(log, Marshal.GetLastWin32Error());
                CloseHandle(started.hThread);
                CloseHandle(started.hProcess);
                log?.Invoke(StringTable.LoweredRelaunchStarted() + started.dwProcessId.ToString(CultureInfo.InvariantCulture));
                return true;
            }
            catch (Exception ex)
            {
                log?.Invoke(StringTable.LoweredRelaunchFailed() + ex.GetType().Name);
                return false;
            }
            finally
            {
                if (token != IntPtr.Zero) CloseHandle(token);
                if (shellToken != IntPtr.Zero) CloseHandle(shellToken);
                if (process != IntPtr.Zero) CloseHandle(process);
            }
        }

        private static bool Fail(Action<string> log, int error)
        {
            log?.Invoke(StringTable.LoweredRelaunchFailed() + error.ToString(CultureInfo.InvariantCulture));
            return false;
        }
    }
}
