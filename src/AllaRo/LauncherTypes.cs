using System;
using System.Collections.Generic;

namespace AllaRo
{
    /// <summary>
    /// The throttle state of one log category; ShouldWriteLogLine changes it in place.
    /// </summary>
    internal sealed class LogThrottleState
    {
        public DateTime LastWrittenUtc { get; set; }
        public int SuppressedCount { get; set; }
    }

    /// <summary>
    /// One news page and the category given to the items read from it.
    /// </summary>
    internal sealed class NewsSource
    {
        public NewsSource(string url, string category)
        {
            Url = url;
            Category = category;
        }

        public string Url { get; private set; }
        public string Category { get; private set; }
    }

    /// <summary>
    /// What the output of one game process has shown so far. Its stdout and stderr handlers share
    /// one instance and run on different threads.
    /// </summary>
    internal sealed class LaunchDiagnostics
    {
        private const int MaxRecentLines = 40;

        public bool OutputChatContinuation { get; set; }
        public bool ErrorChatContinuation { get; set; }
        public bool SecureKeySizeFailure { get; set; }
        public bool SecureBridgeKeyFailure { get; set; }
        public bool ConnectFailed { get; set; }
        public string SecurityLine { get; set; }

        /// <summary>
        /// The last MaxRecentLines lines of both streams, oldest first; lock it to read.
        /// </summary>
        public readonly List<string> RecentLines = new List<string>();

        public void AppendRecentLine(string stream, string line)
        {
            lock (RecentLines)
            {
                if (RecentLines.Count >= MaxRecentLines)
                {
                    RecentLines.RemoveAt(0);
                }

                RecentLines.Add(stream + ": " + line);
            }
        }
    }

    internal static class LauncherConstants
    {
        // Hidden names: each stands for its own member name, like the string table's entries.
        internal const string ENV_PORTABLE_JAVA = nameof(ENV_PORTABLE_JAVA);
        internal const string PORTABLE_JAVA_DIR = nameof(PORTABLE_JAVA_DIR);
    }

    /// <summary>
    /// The -Xmx and -Xms values of the game's JVM, in megabytes.
    /// </summary>
    internal sealed class JavaHeapSettings
    {
        public int MaximumHeap { get; set; }
        public int InitialHeap { get; set; }
    }
}
