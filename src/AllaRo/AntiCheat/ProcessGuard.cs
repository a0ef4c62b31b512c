using System;

namespace AntiCheat
{
    internal static class ProcessGuard {
        /// <summary>
        /// Ends the process at once with the given code. Nothing after the call runs.
        /// </summary>
        internal static void ForceExit(int code) {
            Environment.Exit(code);
        }
    }
}
