using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using App.Strings;

namespace Integrity {
    // Elevated starts through the shell for a lowered instance, which hands the installer on
    // instead of starting it itself.
    internal static class ShellLauncher {
        // Whether this instance runs on the lowered token; HostEnvironment.ReadElevationType() sets it, and reads it from here.
        internal static bool IsLoweredInstance { get; set; }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ShellExecuteInfo {
            internal int Size;
            internal uint Mask;
            internal IntPtr Window;
            internal string Verb, File, Parameters, Directory;
            internal int Show;
            internal IntPtr Instance, IdList;
            internal string Class;
            internal IntPtr ClassKey;
            internal uint HotKey;
            internal IntPtr Icon, Process;
        }

        [DllImport("shell32.dll", EntryPoint = "ShellExecuteExW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ShellExecuteEx(ref ShellExecuteInfo info);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetExitCodeProcess(IntPtr process, out int exitCode);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        // Returns the installer's process handle, or IntPtr.Zero when the shell did not start it
        // within timeoutMs. A handle that arrives after the timeout is closed, not leaked.
        internal static IntPtr StartElevated(string path, string arguments, int timeoutMs, Action<string> log) {
            object gate = new object();
            bool abandoned = false;
            IntPtr started = IntPtr.Zero;
            int error = 1460; // ERROR_TIMEOUT until the shell answers
            Thread thread = new Thread(delegate() {
                ShellExecuteInfo info = new ShellExecuteInfo {
                    Size = Marshal.SizeOf(typeof(ShellExecuteInfo)),
                    Mask = 0x140, // SEE_MASK_NOCLOSEPROCESS | SEE_MASK_NOASYNC
                    Verb = StringTable.RunAsVerb(), File = path, Parameters = arguments, Directory = Path.GetDirectoryName(path), Show = 1
                };
                int failure = 0;
                try { if (!ShellExecuteEx(ref info)) failure = Marshal.GetLastWin32Error(); } catch { failure = 31; }
                lock (gate) {
                    if (abandoned) { if (info.Process != IntPtr.Zero) CloseHandle(info.Process); }
                    else { started = info.Process; error = failure != 0 ? failure : 1460; }
                }
            });
            // The shell's elevation prompt needs a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            thread.Join(Math.Max(0, timeoutMs));
            IntPtr result;
            lock (gate) { abandoned = true; result = started; }
            if (result == IntPtr.Zero) log?.Invoke(new Win32Exception(error).Message);
            return result;
        }

        // Waits for the process to end, closes its handle and returns its exit code.
        internal static int WaitForExitCode(IntPtr process) {
            try {
                int exitCode;
                if (WaitForSingleObject(process, 0xFFFFFFFF) != 0 || !GetExitCodeProcess(process, out exitCode))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                return exitCode;
            } finally { CloseHandle(process); }
        }
    }
}
