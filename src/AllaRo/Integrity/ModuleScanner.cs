/*
 * Runs a background loop that keeps checking the current process for signs of tampering and
 * reports what it finds through the callbacks given to Start. Each pass checks the first bytes of
 * a fixed list of ntdll exports. It checks each loaded module whose path ends in one of two
 * suffixes against a ModulePolicy. It flags any other thread of the process whose start address
 * lies outside every loaded module, in committed executable private or mapped memory. Each check
 * keeps failure streaks and two Stopwatch stamps, which the two status queries test for freshness
 * within 30 seconds. A detected fault or a persistent failure calls Raise, which fires the
 * compromise callback at most once, and module verdicts also go to an optional sink as bounded,
 * deduplicated observation records.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using App.Strings;

namespace Integrity
{
    internal static class ModuleScanner
    {
        /// <summary>
        /// Returns a pseudo-handle for the current process, which EnumerateLoadedModules passes to
        /// the psapi calls without closing it.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        /// <summary>
        /// Fills lphModule up to cb bytes and reports in lpcbNeeded how many bytes the whole list
        /// needs; GetModuleCount checks that figure against the buffer size.
        /// </summary>
        [DllImport("psapi.dll", SetLastError = true)]
        private static extern bool EnumProcessModules(
            IntPtr hProcess,
            [Out] IntPtr[] lphModule,
            uint cb,
            out uint lpcbNeeded);

        [DllImport("psapi.dll", SetLastError = true)]
        private static extern bool GetModuleInformation(
            IntPtr hProcess,
            IntPtr hModule,
            out ModuleInformation lpmodinfo,
            uint cb);

        /// <summary>
        /// Returns the number of characters copied, or zero on failure; a result equal to nSize
        /// means the path was cut short, which EnumerateLoadedModules rejects.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint GetModuleFileName(IntPtr hModule, StringBuilder lpFilename, uint nSize);

        /// <summary>
        /// HasThreadExited calls this with a zero timeout; a result of WaitObject0 means the thread
        /// handle is signaled.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        /// <summary>
        /// Mirrors the Win32 MODULEINFO layout; only BaseOfDll and SizeOfImage are read, to build a
        /// module's address range.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ModuleInformation
        {
            public IntPtr BaseOfDll;
            public uint SizeOfImage;
            public IntPtr EntryPoint;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr GetModuleHandle(string lpModuleName);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        /// <summary>
        /// Returns INVALID_HANDLE_VALUE (-1) on failure, so ScanThreads tests for both zero and -1.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessID);

        /// <summary>
        /// Needs the entry's dwSize filled in before the call, which ScanThreads does with the
        /// marshalled size of ThreadEntry.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Thread32First(IntPtr hSnapshot, ref ThreadEntry lpte);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Thread32Next(IntPtr hSnapshot, ref ThreadEntry lpte);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenThread(uint dwDesiredAccess, bool bInheritHandle, uint dwThreadId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint GetProcessIdOfThread(IntPtr hThread);

        /// <summary>
        /// Takes a raw buffer rather than a struct, so TryInspectMemory reads State, Protect and
        /// Type at fixed offsets and uses the returned byte count, zero on failure, to choose them.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern UIntPtr VirtualQuery(
            IntPtr lpAddress,
            IntPtr lpBuffer,
            UIntPtr dwLength);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Returns an NTSTATUS instead of setting the last error; zero means success, and
        /// TryQueryThreadStartAddress passes any other value on as the error code.
        /// </summary>
        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationThread(
            IntPtr threadHandle,
            int threadInformationClass,
            ref IntPtr threadInformation,
            int threadInformationLength,
            IntPtr returnLength);

        /// <summary>
        /// Mirrors THREADENTRY32; ScanThreads reads only th32ThreadID and th32OwnerProcessID after
        /// setting dwSize.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ThreadEntry
        {
            public uint dwSize;
            public uint cntUsage;
            public uint th32ThreadID;
            public uint th32OwnerProcessID;
            public int tpBasePri;
            public int tpDeltaPri;
            public uint dwFlags;
        }

        /// <summary>
        /// One pending observation: Key deduplicates within a batch and against records already
        /// delivered, Record is the text handed to the sink, and Bytes is its UTF-8 length plus
        /// one, counted against the byte budget.
        /// </summary>
        private sealed class ModuleRecord
        {
            internal readonly string Key;
            internal readonly string Record;
            internal readonly int Bytes;

            internal ModuleRecord(string key, string record, int bytes)
            {
                Key = key;
                Record = record;
                Bytes = bytes;
            }
        }

        /// <summary>
        /// A module's image range; End is one past the last byte, so a lookup tests Start &lt;=
        /// address &lt; End.
        /// </summary>
        private sealed class LoadedModule
        {
            public string FileName;
            public ulong Start;
            public ulong End;
        }

        /// <summary>
        /// A thread snapshot lists threads of every process, which is why ScanThreads filters
        /// entries by owner process ID.
        /// </summary>
        private const uint Th32csSnapThread = 0x00000004;
        /// <summary>
        /// Access rights requested by OpenThread: query access for the ownership and start-address
        /// queries, Synchronize for the zero-timeout exit test.
        /// </summary>
        private const uint ThreadQueryInformation = 0x0040;
        private const uint Synchronize = 0x00100000;
        /// <summary>
        /// State, type and protection values that IsTriggerMemory compares with the fields
        /// TryInspectMemory reads.
        /// </summary>
        private const uint MemCommit = 0x1000;
        private const uint MemPrivate = 0x20000;
        private const uint MemMapped = 0x40000;
        private const uint PageExecute = 0x10;
        private const uint PageExecuteRead = 0x20;
        private const uint PageExecuteReadWrite = 0x40;
        private const uint PageExecuteWriteCopy = 0x80;
        /// <summary>
        /// ERROR_NO_MORE_FILES marks the normal end of Thread32Next, ERROR_INVALID_PARAMETER from
        /// OpenThread is treated as a thread that has gone, and ERROR_PARTIAL_COPY is the code
        /// thrown when the module list fails a consistency check.
        /// </summary>
        private const int ErrorNoMoreFiles = 18;
        private const int ErrorInvalidParameter = 87;
        private const int ErrorPartialCopy = 299;
        /// <summary>
        /// Size of the module handle buffer; a process with more modules than this makes
        /// GetModuleCount throw.
        /// </summary>
        private const int MaximumModuleHandles = 4096;
        private const uint WaitObject0 = 0;
        /// <summary>
        /// Consecutive inconclusive verdicts per module path, compared case-insensitively; only
        /// ScanModules on the scanner thread touches it.
        /// </summary>
        private static readonly Dictionary<string, int> inconclusiveModuleScans =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts at MinValue so the first WriteDebug message always passes the 60-second limit.
        /// </summary>
        private static DateTime lastDebugWriteUtc = DateTime.MinValue;
        /// <summary>
        /// Guards the inspection stamps, the failure streaks, the per-thread failure table, the
        /// overflow streak and the debug-write time, because the status queries read these from
        /// other threads.
        /// </summary>
        private static readonly object threadInspectionLock = new object();
        /// <summary>
        /// Keyed by the decimal thread ID, holding how many passes in a row that thread failed;
        /// holds at most MaximumThreadInspectionFailures entries.
        /// </summary>
        private static readonly Dictionary<string, int> threadInspectionFailures =
            new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Created lazily by ScanModules on the scanner thread and disposed and cleared by a
        /// successful Stop.
        /// </summary>
        private static ModulePolicy modulePolicy;
        /// <summary>
        /// Consecutive-failure counters; each leads to Raise once it reaches 3 and goes back to
        /// zero when its check completes.
        /// </summary>
        private static int threadSnapshotFailureStreak;
        private static int threadInspectionOverflowStreak;
        private static int moduleInspectionFailureStreak;
        private static int ntdllInspectionFailureStreak;
        /// <summary>
        /// Stopwatch timestamps, where zero means none. Any failure zeroes the complete stamps,
        /// while the successful stamps move only when a scan finishes cleanly, so a successful
        /// stamp can stay fresh for up to 30 seconds after a failure.
        /// </summary>
        private static long lastCompleteModuleInspection;
        private static long lastCompleteNtdllInspection;
        private static long lastCompleteThreadInspection;
        private static long lastSuccessfulModuleInspection;
        private static long lastSuccessfulNtdllInspection;
        private static long lastSuccessfulThreadInspection;
        /// <summary>
        /// Upper bound for Stop's wait; IsFreshStamp writes out the same 30 seconds itself.
        /// </summary>
        private const int AdmissionInspectionMaximumAgeMilliseconds = 30000;
        private const int PersistentThreadInspectionFailureThreshold = 3;
        private const int MaximumThreadInspectionFailures = 256;
        /// <summary>
        /// Guards scannerStarted, scannerThread and the three callbacks.
        /// </summary>
        private static readonly object startLock = new object();
        private static bool scannerStarted;
        private static Thread scannerThread;
        /// <summary>
        /// Once set, ScannerLoop leaves at its next check or wait; nothing resets it.
        /// </summary>
        private static readonly ManualResetEvent scannerStop = new ManualResetEvent(false);
        /// <summary>
        /// Set to 1 by Stop and never cleared; after that Start, RegisterCallbacks and both status
        /// queries refuse.
        /// </summary>
        private static int scannerRetiring;
        /// <summary>
        /// 0 until the first Raise and 1 from then on, so every later reason is dropped.
        /// </summary>
        private static int compromiseRaised;
        private static Action<string> log;
        /// <summary>
        /// Resolved once at type initialization; ScanNtdllIntegrity checks the names in this order
        /// and stops at the first problem.
        /// </summary>
        private static readonly string[] CriticalNtdllExports =
        {
            StringTable.CriticalNtdllExport1(),
            StringTable.CriticalNtdllExport2(),
            StringTable.CriticalNtdllExport3(),
            StringTable.CriticalNtdllExport4(),
            StringTable.CriticalNtdllExport5(),
            StringTable.CriticalNtdllExport6(),
            StringTable.CriticalNtdllExport7(),
            StringTable.CriticalNtdllExport8(),
            StringTable.CriticalNtdllExport9(),
            StringTable.CriticalNtdllExport10(),
            StringTable.CriticalNtdllExport11()
        };
        /// <summary>
        /// Optional refresh hook; TryRescueRemoteVendorModule calls it at most once per process and
        /// treats true as a successful refresh.
        /// </summary>
        internal static Func<bool> RemoteVendorRefresh;
        private static int remoteVendorRescueTried;
        private static Action<string, string> onCompromise;
        private static Func<string, bool> onObservation;
        /// <summary>
        /// Keys of every observation the sink has accepted; AppendModuleObservation refuses these
        /// keys, so each is delivered once.
        /// </summary>
        private static readonly HashSet<string> observedModuleIdentities =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Sum of Bytes over accepted observations, checked against MaximumObservedModuleBytes.
        /// </summary>
        private static int observedModuleBytes;
        /// <summary>
        /// Set by RecordObservedModule when the truncation, complete-inventory or
        /// incomplete-inventory records are accepted, so each is offered only until it is
        /// delivered.
        /// </summary>
        private static bool observedModuleInventoryTruncated;
        private static bool observedCompleteInventory;
        private static bool observedIncompleteInventory;
        /// <summary>
        /// Pending means a flush failed and the persistence-failure record still has to be
        /// delivered; reported means it was delivered, after which no further persistence failure
        /// is logged or sent.
        /// </summary>
        private static bool observationPersistenceFailurePending;
        private static bool observationPersistenceFailureReported;
        /// <summary>
        /// Delivery budget of 128 observations and 131072 bytes; AppendModuleObservation holds back
        /// one slot and 4096 bytes for the truncation record.
        /// </summary>
        private const int MaximumObservedModules = 128;
        private const int MaximumObservedModuleBytes = 131072;
        /// <summary>
        /// Nonzero selects the longer wait between scan passes.
        /// </summary>
        private static int protectedSessionActive;
        /// <summary>
        /// Thread information class passed to NtQueryInformationThread to read the thread's start
        /// address.
        /// </summary>
        private const int ThreadQuerySetWin32StartAddress = 9;
        /// <summary>
        /// Computed once at type initialization; empty if the assembly location can't be read.
        /// </summary>
        private static readonly string ownExeDirectory = GetOwnExeDirectory();

        /// <summary>
        /// Gives a rejected module one more chance, only when its detail contains the remote vendor
        /// marker, a refresh hook is set and no rescue has been tried in this process. After a
        /// successful refresh it runs the policy again and logs the result; any exception,
        /// including one from the hook, gives false.
        /// </summary>
        private static bool TryRescueRemoteVendorModule(string fileName, ref string verificationDetail)
        {
            try
            {
                if (verificationDetail == null ||
                    verificationDetail.IndexOf(StringTable.RemoteVendorMarker(), StringComparison.Ordinal) < 0)
                    return false;
                Func<bool> refresh = RemoteVendorRefresh;
                if (refresh == null)
                    return false;
                // The flag is never cleared, so once a rescue has been tried, even a failed one,
                // no module gets another.
                if (Interlocked.Exchange(ref remoteVendorRescueTried, 1) != 0)
                    return false;
                if (!refresh())
                    return false;
                string postRefreshDetail;
                // The ref detail is left as it was; the new detail only reaches the log line.
                bool trusted = modulePolicy.TryAccept(fileName, out postRefreshDetail);
                Action<string> logger = log;
                if (logger != null)
                    logger(StringTable.VendorRetryLogPrefix() + ModulePolicy.LauncherIdentity.Version.ToString(CultureInfo.InvariantCulture) + StringTable.VendorRetryFinished() + ModuleName(fileName) +
                        StringTable.CachedText84() + (trusted ? StringTable.StatusTrusted() : postRefreshDetail));
                return trusted;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Adapts a compromise handler that takes only the reason by dropping the details argument.
        /// </summary>
        internal static void Start(Action<string> writeLog, Action<string> onCompromise)
        {
            Start(writeLog, onCompromise == null ? null : new Action<string, string>(delegate(string reason, string details)
            {
                onCompromise(reason);
            }));
        }

        internal static void Start(
            Action<string> writeLog,
            Action<string, string> onCompromise)
        {
            // Starts without an observation sink, so FlushModuleObservations does nothing.
            Start(writeLog, onCompromise, null);
        }

        /// <summary>
        /// Registers the callbacks and starts the background thread on the first call only. A later
        /// call while running just replaces the callbacks; after Stop every call returns without
        /// changing anything.
        /// </summary>
        internal static void Start(
            Action<string> writeLog,
            Action<string, string> onCompromise,
            Func<string, bool> recordObservation)
        {
            if (!RegisterCallbacks(writeLog, onCompromise, recordObservation))
                return;

            try
            {
                lock (startLock)
                {
                    // Stop may have run between RegisterCallbacks and here; checking again under
                    // the lock keeps a retired scanner from getting a new thread.
                    if (Thread.VolatileRead(ref scannerRetiring) != 0)
                        return;
                    scannerThread = new Thread(ScannerLoop);
                    scannerThread.IsBackground = true;
                    scannerThread.Start();
                }
            }
            catch(Exception ex)
            {
                // Clearing the flag lets a later Start try again, and Raise reports the failure
                // through the callbacks just registered.
                lock(startLock)
                    scannerStarted = false;
                Raise(StringTable.ScannerStartFailure() + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Returns true only for the call that should create the thread. Swapping the callbacks
        /// under startLock means SnapshotCallbacks never sees a mix of old and new ones.
        /// </summary>
        private static bool RegisterCallbacks(
            Action<string> writeLog,
            Action<string, string> onCompromise,
            Func<string, bool> recordObservation)
        {
            lock(startLock)
            {
                // A retired scanner keeps the callbacks Stop cleared, so nothing registered after
                // Stop is ever called.
                if (Thread.VolatileRead(ref scannerRetiring) != 0)
                    return false;
                log = writeLog;
                ModuleScanner.onCompromise = onCompromise;
                onObservation = recordObservation;
                if (scannerStarted)
                    return false;
                scannerStarted = true;
            }

            return true;
        }

        internal static void SetProtectedSession(bool active)
        {
            // The scanner loop reads this when it picks its next wait, so a change affects the
            // wait after the current one.
            Interlocked.Exchange(
                ref protectedSessionActive,
                active ? 1 : 0);
        }

        /// <summary>
        /// Runs the three checks in a fixed order, each in its own try, so an exception counts only
        /// against that check's streak, then waits a jittered interval before the next pass.
        /// </summary>
        private static void ScannerLoop()
        {
            Random random = new Random();
            while (!scannerStop.WaitOne(0))
            {
                try
                {
                    ScanNtdllIntegrity();
                }
                catch (Exception ex)
                {
                    RecordNtdllInspectionFailure(StringTable.ScanFailurePrefix() + SanitizeName(ex == null ? null : ex.GetType().Name));
                }
                try
                {
                    ScanModules();
                }
                catch(Exception ex)
                {
                    RecordModuleScanFailure(ex);
                }
                try
                {
                    ScanThreads();
                }
                catch (Exception ex)
                {
                    RecordThreadInspectionFailure(StringTable.ScanFailurePrefix() + SanitizeName(ex == null ? null : ex.GetType().Name));
                }
                // Waits 7500 to 8499 ms in a protected session, otherwise 2800 to 3499 ms, since
                // Random.Next(n) returns 0 to n-1; a signaled stop ends the wait at once and
                // leaves the loop.
                if (scannerStop.WaitOne(Thread.VolatileRead(ref protectedSessionActive) != 0
                    ? 7500 + random.Next(1000)
                    : 2800 + random.Next(700)))
                    break;
            }
        }

        /// <summary>
        /// Retires the scanner for good and waits up to the given time for its thread to end.
        /// Returns true only when the thread has ended or never started, the policy is disposed and
        /// the callbacks are cleared; a false result still leaves the scanner retired.
        /// </summary>
        internal static bool Stop(int maximumDurationMilliseconds)
        {
            // Accepts 0 to 30000 ms.
            if (maximumDurationMilliseconds < 0 || maximumDurationMilliseconds > AdmissionInspectionMaximumAgeMilliseconds)
                throw new ArgumentOutOfRangeException(StringTable.StopDurationParameter());

            Thread thread;
            lock(startLock)
            {
                // Retirement and the stop signal are set under startLock so Start can't slip a new
                // thread in between them.
                Interlocked.Exchange(ref scannerRetiring, 1);
                scannerStop.Set();
                thread = scannerThread;
            }

            // Joining from the scanner thread itself, for example inside a callback, would wait on
            // itself, so it returns false once the stop is signaled.
            if (ReferenceEquals(thread, Thread.CurrentThread))
                return false;
            try
            {
                if (thread != null && thread.IsAlive && !thread.Join(maximumDurationMilliseconds))
                    return false;
                lock(startLock)
                {
                    // Tears down only if scannerThread is still the thread that was joined and it
                    // is no longer running; when no thread was ever started both are null and
                    // teardown goes ahead.
                    if (!ReferenceEquals(thread, scannerThread) || (thread != null && thread.IsAlive))
                        return false;
                    if (modulePolicy != null)
                    {
                        try
                        {
                            modulePolicy.Dispose();
                            modulePolicy = null;
                        }
                        catch
                        {
                            // A policy that throws on Dispose stays assigned and the callbacks
                            // stay registered.
                            return false;
                        }
                    }
                    log = null;
                    onCompromise = null;
                    onObservation = null;
                    return true;
                }
            }
            catch(ThreadStateException)
            {
                return false;
            }
        }

        /// <summary>
        /// Copies all three callbacks under startLock so the caller can invoke a consistent set
        /// outside the lock.
        /// </summary>
        private static void SnapshotCallbacks(
            out Action<string> writeLog,
            out Action<string, string> compromiseHandler,
            out Func<string, bool> observationHandler)
        {
            lock(startLock)
            {
                writeLog = log;
                compromiseHandler = onCompromise;
                observationHandler = onObservation;
            }
        }

        private static Action<string> Log()
        {
            Action<string> writeLog;
            Action<string, string> compromiseHandler;
            Func<string, bool> observationHandler;
            SnapshotCallbacks(out writeLog, out compromiseHandler, out observationHandler);
            return writeLog;
        }

        private static Func<string, bool> ObservationSink()
        {
            Action<string> writeLog;
            Action<string, string> compromiseHandler;
            Func<string, bool> observationHandler;
            SnapshotCallbacks(out writeLog, out compromiseHandler, out observationHandler);
            return observationHandler;
        }

        /// <summary>
        /// Reports a compromise without a details string.
        /// </summary>
        private static void Raise(string reason)
        {
            Raise(reason, null);
        }

        /// <summary>
        /// Only the first call in the process gets past the exchange. It logs the reason with a
        /// prefix and then passes reason and details to the compromise handler, each outside
        /// startLock and each with exceptions swallowed, so a failing logger does not keep the
        /// handler from running.
        /// </summary>
        private static void Raise(string reason, string details)
        {
            if (Interlocked.CompareExchange(ref compromiseRaised, 1, 0) != 0)
                return;
            Action<string> writeLog;
            Action<string, string> compromiseHandler;
            Func<string, bool> observationHandler;
            SnapshotCallbacks(out writeLog, out compromiseHandler, out observationHandler);
            try
            {
                if (writeLog != null)
                    writeLog(StringTable.RuntimeCompromisePrefix() + reason);
            }
            catch { }
            try
            {
                if (compromiseHandler != null)
                    compromiseHandler(reason, details);
            }
            catch { }
        }

        /// <summary>
        /// True only when the scanner is not retiring, no compromise was raised, and the ntdll,
        /// module and thread complete stamps are all under 30 seconds old. Checks run in that order
        /// and the first that fails sets failure; success leaves it empty.
        /// </summary>
        internal static bool TryGetCompleteInspectionStatus(out string failure)
        {
            lock(threadInspectionLock)
            {
                if (Thread.VolatileRead(ref scannerRetiring) != 0)
                {
                    failure = StringTable.ScannerStoppingFailure();
                    return false;
                }
                if (Thread.VolatileRead(ref compromiseRaised) != 0)
                {
                    failure = StringTable.CompromiseAlreadyRaisedFailure();
                    return false;
                }
                long now = Stopwatch.GetTimestamp();
                if (!IsFreshStamp(lastCompleteNtdllInspection, now))
                {
                    failure = StringTable.NtdllInspectionIncomplete();
                    return false;
                }
                if (!IsFreshStamp(lastCompleteModuleInspection, now))
                {
                    failure = StringTable.ModuleInspectionIncomplete();
                    return false;
                }
                if (!IsFreshStamp(lastCompleteThreadInspection, now))
                {
                    failure = StringTable.ThreadInspectionIncomplete();
                    return false;
                }
                failure = string.Empty;
                return true;
            }
        }

        /// <summary>
        /// The same checks against the successful stamps; because failures don't clear these, this
        /// can pass while TryGetCompleteInspectionStatus fails.
        /// </summary>
        internal static bool TryGetSuccessfulInspectionStatus(out string failure)
        {
            lock(threadInspectionLock)
            {
                if (Thread.VolatileRead(ref scannerRetiring) != 0)
                {
                    failure = StringTable.ScannerStoppingFailure();
                    return false;
                }
                if (Thread.VolatileRead(ref compromiseRaised) != 0)
                {
                    failure = StringTable.CompromiseAlreadyRaisedFailure();
                    return false;
                }
                long now = Stopwatch.GetTimestamp();
                if (!IsFreshStamp(lastSuccessfulNtdllInspection, now))
                {
                    failure = StringTable.NtdllAdmissionFailure();
                    return false;
                }
                if (!IsFreshStamp(lastSuccessfulModuleInspection, now))
                {
                    failure = StringTable.ModuleAdmissionFailure();
                    return false;
                }
                if (!IsFreshStamp(lastSuccessfulThreadInspection, now))
                {
                    failure = StringTable.ThreadAdmissionFailure();
                    return false;
                }
                failure = string.Empty;
                return true;
            }
        }

        /// <summary>
        /// Rejects an unset zero stamp and a stamp later than now, then compares the age in
        /// Stopwatch ticks with 30 seconds. With a Frequency of 10,000,000 ticks a second, a stamp
        /// 250,000,000 ticks old (25 s) passes and one 310,000,000 ticks old (31 s) fails.
        /// </summary>
        private static bool IsFreshStamp(long stamp, long now)
        {
            return stamp > 0 &&
                now >= stamp &&
                now - stamp <= Stopwatch.Frequency * 30d;
        }

        /// <summary>
        /// Zeroes the complete module stamp and bumps the streak, raising on the third failure in a
        /// row. Only a ScanModules pass with a complete inventory resets it, so fail, fail,
        /// complete, fail gives streaks 1, 2, 0, 1 and no raise.
        /// </summary>
        private static void RecordModuleInspectionFailure(string failure)
        {
            int streak;
            lock(threadInspectionLock)
            {
                lastCompleteModuleInspection = 0;
                streak = ++moduleInspectionFailureStreak;
            }
            if (streak >= 3)
                Raise(StringTable.ModuleInspectionFailurePrefix() + SanitizeName(failure) + StringTable.PersistenceSuffix());
        }

        /// <summary>
        /// Same scheme for the ntdll check; only a clean ScanNtdllIntegrity pass resets the streak.
        /// </summary>
        private static void RecordNtdllInspectionFailure(string failure)
        {
            int streak;
            lock(threadInspectionLock)
            {
                lastCompleteNtdllInspection = 0;
                streak = ++ntdllInspectionFailureStreak;
            }
            if (streak >= 3)
                Raise(StringTable.NtdllInspectionFailurePrefix() + SanitizeName(failure) + StringTable.PersistenceSuffix());
        }

        private static void ScanNtdllIntegrity()
        {
            // Binds the real module lookup for the ntdll name, GetProcAddress and Marshal.ReadByte
            // to the working overload.
            ScanNtdllIntegrity(
                delegate { return GetModuleHandle(StringTable.NtdllModuleName()); },
                GetProcAddress,
                Marshal.ReadByte);
        }

        /// <summary>
        /// Checks each critical export in turn: a missing ntdll handle or unresolved export counts
        /// as a failure, and a matching first-byte pattern raises a compromise at once. Only when
        /// every export passes are the streak reset and both stamps refreshed. Taking the lookups
        /// and byte reads as delegates lets a caller supply their source.
        /// </summary>
        private static void ScanNtdllIntegrity(
            Func<IntPtr> getModuleHandle,
            Func<IntPtr, string, IntPtr> getProcAddress,
            Func<IntPtr, int, byte> readByte)
        {
            try
            {
                IntPtr ntdll = getModuleHandle();
                if (ntdll == IntPtr.Zero)
                {
                    RecordNtdllInspectionFailure(StringTable.NtdllHandleFailure());
                    return;
                }
                foreach (string functionName in CriticalNtdllExports)
                {
                    IntPtr address = getProcAddress(ntdll, functionName);
                    if (address == IntPtr.Zero)
                    {
                        RecordNtdllInspectionFailure(StringTable.NtdllExportResolutionFailure() + functionName);
                        return;
                    }
                    // The second byte is read only when the first is 0x48 or 0x49.
                    byte first = readByte(address, 0);
                    if (first == 0xE9 || first == 0xEB || first == 0xFF || first == 0x68 ||
                        ((first == 0x48 || first == 0x49) && readByte(address, 1) == 0xB8))
                    {
                        // Returns before the stamps are refreshed, so both ntdll stamps age out
                        // after a detection.
                        Raise(StringTable.NtdllIntegritySignature() + functionName);
                        return;
                    }
                }
                lock(threadInspectionLock)
                {
                    ntdllInspectionFailureStreak = 0;
                    lastCompleteNtdllInspection = Stopwatch.GetTimestamp();
                    lastSuccessfulNtdllInspection = lastCompleteNtdllInspection;
                }
            }
            catch (Exception ex)
            {
                RecordNtdllInspectionFailure(StringTable.NtdllIntegrityFailure() + SanitizeName(ex.GetType().Name));
            }
        }

        /// <summary>
        /// Checks every loaded runtime module against the policy and sends each first verdict, and
        /// each new rejection reason, to the observation sink. A rejected module, or one
        /// inconclusive three passes running, is flushed and then raised, ending the pass. Only a
        /// pass in which every verdict was conclusive refreshes the module stamps.
        /// </summary>
        private static void ScanModules()
        {
            // A throwing Create escapes to ScannerLoop and counts as a module-scan failure, and
            // the next pass tries again.
            if (modulePolicy == null)
                modulePolicy = ModulePolicy.Create(ownExeDirectory);
            HashSet<string> runtimeFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // EnumerateLoadedModules throws when it can't build a consistent list, so the whole
            // pass then fails through RecordModuleScanFailure.
            foreach (LoadedModule range in EnumerateLoadedModules())
            {
                string fileName = range.FileName;
                // Only paths ending in one of these two suffixes are checked; the case-insensitive
                // set folds duplicate paths.
                if (fileName.EndsWith(StringTable.CachedText160(), StringComparison.OrdinalIgnoreCase) ||
                    fileName.EndsWith(StringTable.CachedText358(), StringComparison.OrdinalIgnoreCase))
                {
                    runtimeFileNames.Add(fileName);
                }
            }
            // Drops counts for paths no longer loaded, so a module that unloads and loads again
            // starts over at zero; the keys are copied first because removing while enumerating
            // the dictionary would throw.
            foreach (string trackedName in new List<string>(inconclusiveModuleScans.Keys))
                if (!runtimeFileNames.Contains(trackedName))
                    inconclusiveModuleScans.Remove(trackedName);
            List<ModuleRecord> observations = new List<ModuleRecord>();
            AppendPendingPersistenceFailure(observations);
            bool completeRuntimeInventory = true;
            foreach (string fullFileName in runtimeFileNames)
            {
                string identity = InspectionReports.GetProcessModuleIdentity(fullFileName);
                // Stays true until an observation keyed by this identity is accepted by the sink,
                // so after a failed flush the module counts as a first sighting again on the next
                // pass.
                bool firstSighting = !observedModuleIdentities.Contains(identity);
                ModuleTrust role = ModuleTrust.Unknown;
                // The four-argument form also reports the module's role, which only first
                // sightings need for their record.
                bool accepted = firstSighting
                    ? modulePolicy.TryAccept(fullFileName, out string verificationDetail, out role, null)
                    : modulePolicy.TryAccept(fullFileName, out verificationDetail);
                if (!accepted && !firstSighting)
                {
                    // A later rejection runs the four-argument form again only to learn the role
                    // for the report; its detail is thrown away and the first detail kept.
                    string priorVerificationDetail = verificationDetail;
                    modulePolicy.TryAccept(fullFileName, out _, out role, null);
                    verificationDetail = priorVerificationDetail;
                }
                // An inconclusive verdict is not counted as untrusted. It clears the complete
                // stamp and counts scans per path. Compromise is raised only on the third
                // inconclusive scan in a row for the same path, because a path drops out of
                // inconclusiveModuleScans once it is accepted or unloaded.
                if (!InspectionReports.IsConclusive(accepted, verificationDetail))
                {
                    completeRuntimeInventory = false;
                    lock(threadInspectionLock)
                        lastCompleteModuleInspection = 0;
                    // Counts grow 1, 2, 3 across three passes in a row; the first two move on to
                    // the next module.
                    inconclusiveModuleScans.TryGetValue(fullFileName, out int scanCountForIdentity);
                    inconclusiveModuleScans[fullFileName] = ++scanCountForIdentity;
                    // The continue also skips the observation records and the rescue for this path
                    // in this pass.
                    if (scanCountForIdentity < 3)
                        continue;
                    // The proof-unavailable record goes in only while no incomplete-inventory
                    // record has been delivered, and at most once per batch.
                    if (!observedIncompleteInventory &&
                        !ContainsObservation(observations, StringTable.ProofUnavailable()))
                    {
                        string saturation = InspectionReports.CreateRecord(
                            DateTime.UtcNow,
                            0,
                            StringTable.InventoryObservationSource(),
                            false,
                            StringTable.ProofUnavailable());
                        AppendModuleObservation(observations, StringTable.ProofUnavailable(), saturation);
                    }
                    // Flushing before Raise gets the collected records to the sink before the
                    // compromise handler runs.
                    FlushModuleObservations(observations);
                    // The details carry an evidence record with the process ID, the full path and
                    // the role.
                    Raise(
                        StringTable.ModuleProofStatusFailure() + ModuleName(fullFileName),
                        ProcessEvidence.CreateRecord(
                            DateTime.UtcNow,
                            Process.GetCurrentProcess().Id,
                            fullFileName,
                            role));
                    return;
                }
                // A first sighting is recorded as trusted or untrusted under the module identity,
                // whatever the verdict.
                if (firstSighting)
                {
                    string observation = InspectionReports.CreateRecord(
                        DateTime.UtcNow,
                        0,
                        StringTable.ModuleObservationSource(),
                        accepted ? StringTable.StatusTrusted() : StringTable.StatusUntrusted(),
                        fullFileName,
                        role,
                        accepted ? StringTable.LoadedCodeAccepted() : verificationDetail);
                    AppendModuleObservation(observations, identity, observation);
                }
                else if (!accepted)
                {
                    // The key joins the identity with the first 80 characters of the detail, so a
                    // module rejected again for the same reason adds nothing, while a new reason
                    // is recorded once more.
                    string observation = InspectionReports.CreateRecord(
                        DateTime.UtcNow,
                        0,
                        StringTable.ModuleObservationSource(),
                        StringTable.StatusUntrusted(),
                        fullFileName,
                        role,
                        verificationDetail);
                    AppendModuleObservation(observations, StringTable.ChangedIdentityPrefix() + identity + StringTable.CachedText45() +
                        InspectionReports.Bounded(verificationDetail, 80), observation);
                }
                // The rescue runs only after the rejection record is queued; on success the policy
                // runs once more just to refresh role, and its result is ignored.
                if (!accepted && TryRescueRemoteVendorModule(fullFileName, ref verificationDetail))
                {
                    accepted = true;
                    role = ModuleTrust.Unknown;
                    modulePolicy.TryAccept(fullFileName, out verificationDetail, out role, null);
                }
                // Still rejected: queue one incomplete-inventory record, flush, raise with the
                // module name, the detail and the launcher version, and end the pass without
                // touching the module stamps.
                if (!accepted)
                {
                    if (!observedIncompleteInventory &&
                        !ContainsObservation(observations, StringTable.IncompleteInventoryPrefix()))
                    {
                        string changedIdentity = InspectionReports.CreateRecord(
                            DateTime.UtcNow,
                            0,
                            StringTable.InventoryObservationSource(),
                            false,
                            StringTable.ChangedIdentity());
                        AppendModuleObservation(observations, StringTable.IncompleteInventoryPrefix(), changedIdentity);
                    }
                    FlushModuleObservations(observations);
                    Raise(
                        StringTable.ModuleAlreadyLoadedPrefix() + ModuleName(fullFileName) + StringTable.CachedText84() +
                        verificationDetail + StringTable.BeforeVersion() + ModulePolicy.LauncherIdentity.Version.ToString(CultureInfo.InvariantCulture),
                        ProcessEvidence.CreateRecord(
                            DateTime.UtcNow,
                            Process.GetCurrentProcess().Id,
                            fullFileName,
                            role));
                    return;
                }
                // An accepted module has its inconclusive count cleared, so its next inconclusive
                // pass counts from one.
                inconclusiveModuleScans.Remove(fullFileName);
            }
            // The complete-inventory record is sent until the sink has accepted it once.
            if (completeRuntimeInventory && !observedCompleteInventory)
            {
                string inventory = InspectionReports.CreateRecord(
                    DateTime.UtcNow,
                    0,
                    StringTable.InventoryObservationSource(),
                    true,
                    StringTable.FullProofCapacity());
                AppendModuleObservation(
                    observations,
                    StringTable.CompleteInventoryKey(),
                    inventory);
            }
            // Any inconclusive verdict in this pass leaves the stamps alone and counts toward the
            // streak instead; after three such passes RecordModuleInspectionFailure raises.
            if (completeRuntimeInventory)
            {
                lock(threadInspectionLock)
                {
                    moduleInspectionFailureStreak = 0;
                    lastCompleteModuleInspection = Stopwatch.GetTimestamp();
                    lastSuccessfulModuleInspection = lastCompleteModuleInspection;
                }
            }
            else
                RecordModuleInspectionFailure(StringTable.RuntimeInventoryIncomplete());
            // Delivers the records of modules that passed, such as first sightings and rescued
            // rejections.
            FlushModuleObservations(observations);
        }

        /// <summary>
        /// Counts a thrown module scan as a failure, then, while no incomplete-inventory record has
        /// been delivered, queues an inventory-exception record. Once the sink accepts that key,
        /// AppendModuleObservation refuses it, so it is delivered at most once.
        /// </summary>
        private static void RecordModuleScanFailure(Exception ex)
        {
            // The type name and any native error code are joined here;
            // RecordModuleInspectionFailure sanitizes the joined text again, which can turn
            // separator characters into underscores and cuts it to 48 characters.
            string failureDetail = DescribeFailure(ex);
            RecordModuleInspectionFailure(StringTable.ScanFailurePrefix() + failureDetail);
            if (observedIncompleteInventory)
                return;
            List<ModuleRecord> observations = new List<ModuleRecord>();
            AppendPendingPersistenceFailure(observations);
            string inventoryFailure = InspectionReports.CreateRecord(
                DateTime.UtcNow,
                0,
                StringTable.InventoryObservationSource(),
                false,
                StringTable.InventoryExceptionPrefix() + InspectionReports.Bounded(failureDetail, 48));
            AppendModuleObservation(observations, StringTable.InventoryExceptionKey(), inventoryFailure);
            FlushModuleObservations(observations);
        }

        /// <summary>
        /// Case-insensitive key match within the batch; a null list contains nothing.
        /// </summary>
        private static bool ContainsObservation(List<ModuleRecord> observations, string observationKey)
        {
            return observations != null && observations.Exists(delegate(ModuleRecord observation)
            {
                return string.Equals(observation.Key, observationKey, StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>
        /// Sums the byte counts of the records queued so far; it is recomputed on each append.
        /// </summary>
        private static int BatchBytes(List<ModuleRecord> observations)
        {
            int bytes = 0;
            if (observations != null)
                foreach (ModuleRecord observation in observations)
                    bytes += observation.Bytes;
            return bytes;
        }

        /// <summary>
        /// Queues a record when its key is new both to the batch and to the delivered set and it
        /// fits the budget: delivered plus queued stays under 127 records and total bytes stay
        /// within 126976. For example, with 127 records delivered a normal record is refused, but
        /// the truncation record still fits under the 128 limit.
        /// </summary>
        private static bool AppendModuleObservation(List<ModuleRecord> observations, string observationKey, string observation)
        {
            if (observations == null || string.IsNullOrEmpty(observationKey) || string.IsNullOrEmpty(observation) ||
                observedModuleIdentities.Contains(observationKey) || ContainsObservation(observations, observationKey))
                return false;
            // Each record is charged its UTF-8 length plus one.
            int observationBytes = Encoding.UTF8.GetByteCount(observation) + 1;
            int batchBytes = BatchBytes(observations);
            if (observedModuleIdentities.Count + observations.Count <
                    MaximumObservedModules - 1 &&
                observedModuleBytes + batchBytes + observationBytes <=
                    MaximumObservedModuleBytes - 4096)
            {
                observations.Add(new ModuleRecord(observationKey, observation, observationBytes));
                return true;
            }
            // When the record doesn't fit, the truncation record is added instead, once per batch
            // and only until it has been delivered, using the slot and bytes held back for it.
            if (!observedModuleInventoryTruncated &&
                !ContainsObservation(observations, StringTable.InventoryTruncatedKey()))
            {
                string overflow = InspectionReports.CreateRecord(
                    DateTime.UtcNow,
                    0,
                    StringTable.InventoryObservationSource(),
                    StringTable.ObservationOverflow());
                int overflowBytes = string.IsNullOrEmpty(overflow)
                    ? 0
                    : Encoding.UTF8.GetByteCount(overflow) + 1;
                // An empty truncation record gives zero bytes and is not added.
                if (overflowBytes != 0 &&
                    observedModuleIdentities.Count + observations.Count <
                        MaximumObservedModules &&
                    observedModuleBytes + batchBytes + overflowBytes <=
                        MaximumObservedModuleBytes)
                    observations.Add(new ModuleRecord(
                        StringTable.InventoryTruncatedKey(),
                        overflow,
                        overflowBytes));
            }
            // Returns false even when the truncation record was added, since the requested record
            // was dropped.
            return false;
        }

        /// <summary>
        /// Queues the persistence-failure record at the head of a batch while an earlier flush
        /// failure is still unreported, so it goes out before the other records.
        /// </summary>
        private static void AppendPendingPersistenceFailure(List<ModuleRecord> observations)
        {
            if (!observationPersistenceFailurePending ||
                observationPersistenceFailureReported ||
                observations == null)
                return;
            string failure = InspectionReports.CreateRecord(
                DateTime.UtcNow,
                0,
                StringTable.InventoryObservationSource(),
                false,
                StringTable.PersistenceFailureKey());
            AppendModuleObservation(
                observations,
                StringTable.PersistenceFailureKey(),
                failure);
        }

        /// <summary>
        /// Marks an accepted record as delivered, adding its bytes to the budget and raising the
        /// flags tied to the special keys; a key already delivered is ignored, so its bytes are
        /// never counted twice.
        /// </summary>
        private static void RecordObservedModule(ModuleRecord observation)
        {
            if (observation == null || !observedModuleIdentities.Add(observation.Key))
                return;
            observedModuleBytes += observation.Bytes;
            if (observation.Key ==
                StringTable.InventoryTruncatedKey())
                observedModuleInventoryTruncated = true;
            if (observation.Key ==
                StringTable.CompleteInventoryKey())
                observedCompleteInventory = true;
            if (observation.Key.StartsWith(
                    StringTable.IncompleteInventoryPrefix(),
                    StringComparison.OrdinalIgnoreCase))
                observedIncompleteInventory = true;
            if (observation.Key == StringTable.PersistenceFailureKey())
            {
                // Delivery moves the failure from pending to reported, so MarkPersistenceFailure
                // never logs or queues it again.
                observationPersistenceFailurePending = false;
                observationPersistenceFailureReported = true;
            }
        }

        /// <summary>
        /// Marks the first sink failure as pending and logs it once; it does nothing while one is
        /// pending or after one was reported.
        /// </summary>
        private static void MarkPersistenceFailure()
        {
            if (observationPersistenceFailurePending ||
                observationPersistenceFailureReported)
                return;
            observationPersistenceFailurePending = true;
            Action<string> writeLog = Log();
            try
            {
                if (writeLog != null)
                    writeLog(StringTable.ObservationPersistenceUnavailable());
            }
            catch { }
        }

        /// <summary>
        /// Sends queued records to the sink in order, in batches of up to 32, and marks each
        /// accepted record as delivered. On a rejected or throwing sink it marks a persistence
        /// failure and stops, so the records after that point are not marked and are rebuilt on a
        /// later pass.
        /// </summary>
        private static void FlushModuleObservations(List<ModuleRecord> observations)
        {
            Func<string, bool> recordObservation = ObservationSink();
            if (recordObservation == null || observations == null || observations.Count == 0)
                return;
            int offset = 0;
            while (offset < observations.Count)
            {
                int count = Math.Min(
                    32,
                    observations.Count - offset);
                string batch = string.Empty;
                // When WriteBatch gives an empty result the batch shrinks by one and is tried
                // again; from 32 records it tries 31, 30 and so on until one is written or none
                // are left.
                while (count > 0 && string.IsNullOrEmpty(batch))
                {
                    batch = InspectionReports.WriteBatch(
                        0,
                        observations.GetRange(offset, count)
                            .ConvertAll(delegate(ModuleRecord observation)
                            {
                                return observation.Record;
                            }));
                    if (string.IsNullOrEmpty(batch))
                        count--;
                }
                // No prefix of the remaining records could be written, so they are dropped without
                // being marked delivered.
                if (count == 0)
                    break;
                bool accepted = false;
                if (!string.IsNullOrEmpty(batch))
                {
                    try { accepted = recordObservation(batch); }
                    catch { }
                }
                if (!accepted)
                {
                    MarkPersistenceFailure();
                    break;
                }
                // Records are marked delivered only after the sink has accepted their batch.
                for (int index = 0; index < count; index++)
                    RecordObservedModule(observations[offset + index]);
                offset += count;
            }
            // The list is emptied after any flush that got past the guard, even one that failed
            // part way, so the same list can't be sent twice.
            observations.Clear();
        }

        /// <summary>
        /// Returns only the last path part, or the fallback text for a blank path or one
        /// Path.GetFileName rejects.
        /// </summary>
        private static string ModuleName(string fileName)
        {
            try { return string.IsNullOrWhiteSpace(fileName) ? StringTable.CachedText198() : Path.GetFileName(fileName); }
            catch { return StringTable.CachedText198(); }
        }

        private static string GetOwnExeDirectory()
        {
            try
            {
                // Directory of the executing assembly; a null result or an exception both give an
                // empty string.
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Walks a system thread snapshot and inspects each other thread of this process: it opens
        /// it, confirms ownership, reads its start address and, when that lies outside every loaded
        /// module, checks the memory there. A thread whose start is in committed executable private
        /// or mapped memory raises a compromise; a thread that fails three passes running does too.
        /// The thread stamps are refreshed only when the snapshot ended normally, included the
        /// scanning thread and every thread was inspected.
        /// </summary>
        private static void ScanThreads()
        {
            IntPtr threads = CreateToolhelp32Snapshot(Th32csSnapThread, 0u);
            // A failed snapshot counts against the snapshot streak, which raises after three
            // failures in a row.
            if (threads == IntPtr.Zero || threads == new IntPtr(-1))
            {
                RecordThreadInspectionFailure(StringTable.ThreadSnapshotFailed() + Marshal.GetLastWin32Error());
                return;
            }
            try
            {
                ThreadEntry entry = new ThreadEntry();
                entry.dwSize = (uint)Marshal.SizeOf(typeof(ThreadEntry));
                if (!Thread32First(threads, ref entry))
                {
                    RecordThreadInspectionFailure(StringTable.ThreadFirstFailed() + Marshal.GetLastWin32Error());
                    return;
                }

                // Owner IDs in the snapshot are compared with the current process ID as unsigned
                // values.
                uint currentProcessId = unchecked((uint)Process.GetCurrentProcess().Id);
                HashSet<uint> seenThreadIds = new HashSet<uint>();
                bool snapshotComplete = false;
                bool threadInspectionComplete = true;
                do
                {
                    if (entry.th32OwnerProcessID != currentProcessId)
                        continue;

                    uint threadId = entry.th32ThreadID;
                    // Recorded before the self-skip so the snapshot can later be shown to have
                    // included the scanning thread.
                    seenThreadIds.Add(threadId);

                    // The scanning thread is not inspected.
                    if (threadId == GetCurrentThreadId())
                        continue;

                    // Synchronize lets HasThreadExited wait on the handle.
                    IntPtr thread = OpenThread(ThreadQueryInformation | Synchronize, false, threadId);
                    if (thread == IntPtr.Zero)
                    {
                        // Read at once, before any other call can replace the last error.
                        int openError = Marshal.GetLastWin32Error();
                        if (openError == ErrorInvalidParameter)
                        {
                            // OpenThread failing with ERROR_INVALID_PARAMETER is taken as a thread
                            // that has already gone, so any failure count it had is cleared.
                            ClearThreadInspectionFailure(threadId);
                            continue;
                        }
                        threadInspectionComplete = false;
                        // A true result means a compromise was raised for this thread, so the scan
                        // stops; the finally blocks still close the handles.
                        if (RecordThreadInspectionFailure(threadId, StringTable.ThreadOpenOperation(), openError))
                            return;
                        continue;
                    }
                    try
                    {
                        // The thread ID may have been reused by another process between the
                        // snapshot and OpenThread, so ownership is checked again on the handle
                        // itself.
                        if (GetProcessIdOfThread(thread) != currentProcessId)
                        {
                            // Read before HasThreadExited, whose wait could replace the last
                            // error.
                            int ownershipError = Marshal.GetLastWin32Error();
                            // A thread that has already exited is not counted as a failure even
                            // though the query failed.
                            if (HasThreadExited(thread))
                            {
                                ClearThreadInspectionFailure(threadId);
                                continue;
                            }
                            threadInspectionComplete = false;
                            if (RecordThreadInspectionFailure(threadId, StringTable.ThreadOwnershipOperation(), ownershipError))
                                return;
                            continue;
                        }
                        ulong startAddress;
                        int queryError;
                        if (!TryQueryThreadStartAddress(thread, out startAddress, out queryError))
                        {
                            if (HasThreadExited(thread))
                            {
                                ClearThreadInspectionFailure(threadId);
                                continue;
                            }
                            threadInspectionComplete = false;
                            if (RecordThreadInspectionFailure(threadId, StringTable.ThreadStartQueryOperation(), queryError))
                                return;
                            continue;
                        }
                        bool addressPresent;
                        int regionError;
                        // Re-enumerates the loaded modules for each thread, so modules loaded
                        // after the pass began are included.
                        if (!TryFindLoadedExecutableRange(startAddress, out addressPresent, out regionError))
                        {
                            if (HasThreadExited(thread))
                            {
                                ClearThreadInspectionFailure(threadId);
                                continue;
                            }
                            threadInspectionComplete = false;
                            if (RecordThreadInspectionFailure(threadId, StringTable.ThreadModuleMapOperation(), regionError))
                                return;
                            continue;
                        }
                        // A start address inside a loaded module's range needs no memory check.
                        if (addressPresent)
                        {
                            ClearThreadInspectionFailure(threadId);
                            continue;
                        }
                        uint state;
                        uint protect;
                        uint type;
                        if (!TryInspectMemory(startAddress, out state, out protect, out type))
                        {
                            int inspectionError = Marshal.GetLastWin32Error();
                            if (HasThreadExited(thread))
                            {
                                ClearThreadInspectionFailure(threadId);
                                continue;
                            }
                            threadInspectionComplete = false;
                            if (RecordThreadInspectionFailure(threadId, StringTable.ThreadMemoryInspectionOperation(), inspectionError))
                                return;
                            continue;
                        }

                        // Passing excluded false and queried true leaves state, type and
                        // protection to decide.
                        if (IsTriggerMemory(false, true, state, protect, type))
                        {
                            string reason = type == MemPrivate
                                ? StringTable.ExecutablePrivateMemoryReason()
                                : StringTable.ExecutableMappedMemoryReason();
                            Raise(StringTable.ThreadMemoryReason() + reason + StringTable.ThreadOperator() + threadId + StringTable.PersistenceSuffix());
                            return;
                        }
                        // Start memory that is not committed executable private or mapped memory
                        // clears the thread's failure count; the debug line is subject to the
                        // 60-second limit.
                        ClearThreadInspectionFailure(threadId);
                        WriteDebug(StringTable.ThreadStartInspected());
                    }
                    finally
                    {
                        // Runs on continue and return as well, so each opened handle is closed
                        // once.
                        CloseHandle(thread);
                    }
                } while (Thread32Next(threads, ref entry));

                // Only ERROR_NO_MORE_FILES counts as the normal end of the snapshot; any other
                // error goes against the snapshot streak and the stamps stay untouched.
                int iterationError = Marshal.GetLastWin32Error();
                if (iterationError == ErrorNoMoreFiles)
                    snapshotComplete = true;
                else
                    RecordThreadInspectionFailure(StringTable.ThreadIterationOperation() + iterationError);
                if (snapshotComplete)
                {
                    // A snapshot that lacks the scanning thread counts as incomplete and ends the
                    // pass.
                    if (!seenThreadIds.Contains(GetCurrentThreadId()))
                    {
                        RecordThreadInspectionFailure(StringTable.AuditThreadMissingFromSnapshot());
                        return;
                    }
                    // The snapshot streak resets and stale per-thread entries are pruned even when
                    // some threads failed; only a pass in which every thread was inspected
                    // refreshes the stamps.
                    ResetThreadSnapshotFailureStreak();
                    CompleteThreadInspection(seenThreadIds);
                    if (threadInspectionComplete)
                    {
                        lock(threadInspectionLock)
                        {
                            lastCompleteThreadInspection = Stopwatch.GetTimestamp();
                            lastSuccessfulThreadInspection = lastCompleteThreadInspection;
                        }
                    }
                }
            }
            finally
            {
                CloseHandle(threads);
            }
        }

        /// <summary>
        /// Keeps at most 48 characters and turns any character that is not a letter, digit or
        /// underscore into '_'; null, empty or no kept characters give the fallback text. For
        /// example, "Access denied!" becomes "Access_denied_".
        /// </summary>
        private static string SanitizeName(string failureName)
        {
            if (string.IsNullOrEmpty(failureName))
                return StringTable.CachedText49();
            StringBuilder builder = new StringBuilder(Math.Min(failureName.Length, 48));
            foreach (char character in failureName)
            {
                if (builder.Length >= 48)
                    break;
                builder.Append(char.IsLetterOrDigit(character) || character == '_' ? character : '_');
            }
            return builder.Length == 0
                ? StringTable.CachedText49()
                : builder.ToString();
        }

        /// <summary>
        /// Counts a snapshot-level failure: zeroes the complete thread stamp and raises once the
        /// streak reaches PersistentThreadInspectionFailureThreshold (3); only a complete snapshot
        /// resets it.
        /// </summary>
        private static void RecordThreadInspectionFailure(string failure)
        {
            int streak;
            lock(threadInspectionLock)
            {
                lastCompleteThreadInspection = 0;
                streak = ++threadSnapshotFailureStreak;
            }
            // The debug line may be dropped by the 60-second limit, but the streak counts either
            // way.
            WriteDebug(StringTable.ThreadInspectionFailed() + SanitizeName(failure) +
                StringTable.ConsecutiveFailureSuffix() + streak + StringTable.CachedText152());
            if (streak >= PersistentThreadInspectionFailureThreshold)
                Raise(StringTable.ThreadInspectionDoesNotComplete() + SanitizeName(failure) + StringTable.PersistenceSuffix());
        }

        /// <summary>
        /// WAIT_TIMEOUT and a failed wait both give false, so a thread whose state can't be read is
        /// treated as still running and its failure is counted.
        /// </summary>
        private static bool HasThreadExited(IntPtr thread)
        {
            return WaitForSingleObject(thread, 0) == WaitObject0;
        }

        /// <summary>
        /// Reads the thread's start address through NtQueryInformationThread; a nonzero status, an
        /// exception or a zero address give false.
        /// </summary>
        private static bool TryQueryThreadStartAddress(IntPtr thread, out ulong address, out int error)
        {
            address = 0;
            // Starts with a nonzero code so an exception before the call still reports a failure
            // code.
            error = -1073741823;
            try
            {
                IntPtr raw = IntPtr.Zero;
                error = NtQueryInformationThread(
                    thread,
                    ThreadQuerySetWin32StartAddress,
                    ref raw,
                    IntPtr.Size,
                    IntPtr.Zero);
                if (error != 0)
                    return false;
                // On 32-bit the value goes through uint so it isn't sign-extended: a raw pointer
                // of 0x80001000 reads as a negative int and becomes 2147487744, not a value near
                // ulong.MaxValue.
                address = IntPtr.Size == 8 ? unchecked((ulong)raw.ToInt64()) : unchecked((uint)raw.ToInt32());
                // A zero start address fails with error left at zero.
                return address != 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Counts one more failed pass for a thread and returns true when that led to Raise, so
        /// ScanThreads stops. Entries are cleared when the thread passes, exits or leaves a
        /// complete snapshot; thread 4242 failing in three passes running gets counts 1, 2 and 3
        /// and raises on the third.
        /// </summary>
        private static bool RecordThreadInspectionFailure(
            uint threadId,
            string operation,
            int error)
        {
            string operationName = SanitizeName(operation);
            string threadKey = threadId.ToString();
            int count = 0;
            bool bounded = false;
            int overflowStreak = 0;
            lock(threadInspectionLock)
            {
                lastCompleteThreadInspection = 0;
                if (threadInspectionFailures.ContainsKey(threadKey))
                {
                    count = threadInspectionFailures[threadKey] + 1;
                    threadInspectionFailures[threadKey] = count;
                }
                else if (threadInspectionFailures.Count <
                    MaximumThreadInspectionFailures)
                {
                    count = 1;
                    threadInspectionFailures.Add(threadKey, count);
                }
                else
                {
                    bounded = true;
                    overflowStreak = ++threadInspectionOverflowStreak;
                }
            }
            if (bounded)
            {
                WriteDebug(StringTable.ThreadFailureOverflowPrefix() + overflowStreak +
                    StringTable.CachedText152());
                if (overflowStreak >= PersistentThreadInspectionFailureThreshold)
                {
                    Raise(StringTable.PersistentThreadFailureOverflow());
                    return true;
                }
                return false;
            }
            WriteDebug(StringTable.ThreadInspectionFailedPrefix() + threadId +
                StringTable.ThreadOperationSeparator() + operationName +
                StringTable.ErrorSeparator() + error +
                StringTable.ConsecutiveFailureSuffix() + count +
                StringTable.CachedText152());
            if (count >= PersistentThreadInspectionFailureThreshold)
            {
                Raise(StringTable.ThreadPersistenceFailedPrefix() + threadId + StringTable.ThreadPersistenceOperationSeparator() + operationName + StringTable.PersistenceSuffix());
                return true;
            }
            return false;
        }

        /// <summary>
        /// Called only after a complete snapshot that included the scanning thread.
        /// </summary>
        private static void ResetThreadSnapshotFailureStreak()
        {
            lock(threadInspectionLock)
                threadSnapshotFailureStreak = 0;
        }

        private static void ClearThreadInspectionFailure(uint threadId)
        {
            lock(threadInspectionLock)
                threadInspectionFailures.Remove(threadId.ToString());
        }

        /// <summary>
        /// After a complete snapshot, drops failure entries for threads that no longer appear, or
        /// whose keys don't parse, so a thread that ended between passes can't build toward a
        /// raise.
        /// </summary>
        private static void CompleteThreadInspection(HashSet<uint> observedThreadIds)
        {
            if (observedThreadIds == null)
                return;
            lock(threadInspectionLock)
            {
                List<string> vanished = new List<string>(threadInspectionFailures.Keys);
                foreach (string key in vanished)
                {
                    uint parsed;
                    if (!uint.TryParse(key, out parsed) || !observedThreadIds.Contains(parsed))
                        threadInspectionFailures.Remove(key);
                }
                if (threadInspectionFailures.Count <
                    MaximumThreadInspectionFailures)
                    threadInspectionOverflowStreak = 0;
            }
        }

        /// <summary>
        /// Lets through at most one message a minute across all callers and drops the rest; the
        /// logger is called outside the lock and its exceptions are swallowed.
        /// </summary>
        private static void WriteDebug(string message)
        {
            bool shouldLog = false;
            Action<string> writeLog;
            lock(threadInspectionLock)
            {
                DateTime now = DateTime.UtcNow;
                if ((now - lastDebugWriteUtc).TotalSeconds >= 60d)
                {
                    lastDebugWriteUtc = now;
                    shouldLog = true;
                }
            }
            if (!shouldLog)
                return;
            writeLog = Log();
            try
            {
                if (writeLog != null)
                    writeLog(message);
            }
            catch { }
        }

        /// <summary>
        /// Gives the sanitized exception type name, plus the native error code after a separator
        /// when the exception is a Win32Exception.
        /// </summary>
        private static string DescribeFailure(Exception ex)
        {
            Win32Exception win32 = ex as Win32Exception;
            return SanitizeName(ex == null ? null : ex.GetType().Name) +
                (win32 == null
                    ? string.Empty
                    : StringTable.NativeErrorSeparator() + win32.NativeErrorCode.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Turns lpcbNeeded into a module count, throwing a Win32Exception when it is zero, larger
        /// than the buffer (the list was cut short) or not a whole number of handles. On 64-bit
        /// with 4096 slots the buffer is 32768 bytes, and 1200 bytes needed gives 150 modules.
        /// </summary>
        private static int GetModuleCount(uint bytesNeeded, int capacity)
        {
            uint capacityBytes = checked((uint)(capacity * IntPtr.Size));
            if (capacity <= 0 || capacity > MaximumModuleHandles || bytesNeeded == 0 || bytesNeeded > capacityBytes ||
                bytesNeeded % (uint)IntPtr.Size != 0)
                throw new Win32Exception(ErrorPartialCopy, StringTable.ModuleListInvalid());
            return checked((int)(bytesNeeded / (uint)IntPtr.Size));
        }

        /// <summary>
        /// Builds the list of loaded modules with their ranges and full paths, making up to three
        /// attempts. An attempt is dropped and started over when a call fails or a result doesn't
        /// check out, for example when a module unloads between calls; after three it throws a
        /// Win32Exception with the last error seen.
        /// </summary>
        private static List<LoadedModule> EnumerateLoadedModules()
        {
            IntPtr process = GetCurrentProcess();
            IntPtr[] modules = new IntPtr[MaximumModuleHandles];
            uint capacityBytes = checked((uint)(MaximumModuleHandles * IntPtr.Size));
            int error = ErrorPartialCopy;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                uint bytesNeeded;
                if (!EnumProcessModules(process, modules, capacityBytes, out bytesNeeded))
                {
                    error = Marshal.GetLastWin32Error();
                    continue;
                }
                // GetModuleCount throws rather than returning, and nothing here catches it, so a
                // bad count ends enumeration without further attempts.
                int count = GetModuleCount(bytesNeeded, MaximumModuleHandles);
                List<LoadedModule> loaded = new List<LoadedModule>(count);
                StringBuilder fileName = new StringBuilder(32768);
                bool complete = true;
                for (int index = 0; index < count; index++)
                {
                    if (modules[index] == IntPtr.Zero)
                    {
                        error = ErrorPartialCopy;
                        complete = false;
                        break;
                    }
                    ModuleInformation information;
                    if (!GetModuleInformation(process, modules[index], out information, (uint)Marshal.SizeOf(typeof(ModuleInformation))))
                    {
                        error = Marshal.GetLastWin32Error();
                        complete = false;
                        break;
                    }
                    ulong start = ToUnsignedAddress(information.BaseOfDll.ToInt64(), IntPtr.Size == 8);
                    ulong size = information.SizeOfImage;
                    // The reported base must match the handle, the size must be nonzero and start
                    // plus size must not pass ulong.MaxValue, so End is always greater than Start.
                    if (information.BaseOfDll != modules[index] || start == 0 || size == 0 || start > ulong.MaxValue - size)
                    {
                        error = ErrorPartialCopy;
                        complete = false;
                        break;
                    }
                    fileName.Clear();
                    uint length = GetModuleFileName(modules[index], fileName, (uint)fileName.Capacity);
                    if (length == 0)
                    {
                        error = Marshal.GetLastWin32Error();
                        complete = false;
                        break;
                    }
                    // A result that filled the buffer, disagrees with the builder's length or is
                    // not rooted fails the attempt.
                    if (length >= fileName.Capacity || fileName.Length != length || !Path.IsPathRooted(fileName.ToString()))
                    {
                        error = ErrorPartialCopy;
                        complete = false;
                        break;
                    }
                    loaded.Add(new LoadedModule
                    {
                        FileName = fileName.ToString(),
                        Start = start,
                        End = start + size
                    });
                }
                if (complete && loaded.Count == count)
                    return loaded;
            }
            throw new Win32Exception(error, StringTable.ModuleEnumerationFailed());
        }

        /// <summary>
        /// Looks for the address in the ranges of a fresh module list. True with present set means
        /// found, true with present clear means not found, and false means the list couldn't be
        /// built, with error set to the native code of a Win32Exception or zero for any other
        /// exception.
        /// </summary>
        private static bool TryFindLoadedExecutableRange(ulong address, out bool present, out int error)
        {
            present = false;
            error = 0;
            try
            {
                foreach (LoadedModule module in EnumerateLoadedModules())
                {
                    if (address >= module.Start && address < module.End)
                    {
                        present = true;
                        return true;
                    }
                }
            }
            catch (Win32Exception ex)
            {
                error = ex.NativeErrorCode;
                return false;
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// On 32-bit, keeps only the low 32 bits so a sign-extended address becomes positive:
        /// -2147483648 becomes 0x80000000.
        /// </summary>
        private static ulong ToUnsignedAddress(long address, bool is64Bit)
        {
            if (!is64Bit)
                return unchecked((uint)address);
            return unchecked((ulong)address);
        }

        /// <summary>
        /// True only for committed memory of private or mapped type whose base protection is an
        /// execute kind; image memory never matches here.
        /// </summary>
        private static bool IsTriggerMemory(bool excluded, bool queried, uint state, uint protect, uint type)
        {
            if (excluded || !queried || state != MemCommit)
                return false;
            if (type != MemPrivate && type != MemMapped)
                return false;
            // Masking with 0xFF drops the modifier bits such as PAGE_GUARD, so 0x120 masks to 0x20
            // and still counts as execute-read.
            uint protection = protect & 0xFF;
            return protection == PageExecute ||
                protection == PageExecuteRead ||
                protection == PageExecuteReadWrite ||
                protection == PageExecuteWriteCopy;
        }

        /// <summary>
        /// Calls VirtualQuery into a 64-byte buffer and reads State, Protect and Type at offsets
        /// chosen by pointer size and by how many bytes were written. A zero or short result, or an
        /// exception, gives false with all three left at zero; the buffer is freed in every case.
        /// </summary>
        private static bool TryInspectMemory(ulong address, out uint state, out uint protect, out uint type)
        {
            state = 0;
            protect = 0;
            type = 0;
            IntPtr buffer = IntPtr.Zero;
            try
            {
                buffer = Marshal.AllocHGlobal(64);
                ulong written = VirtualQuery(
                    IntPtr.Size == 8 ? new IntPtr(unchecked((long)address)) : new IntPtr(unchecked((int)address)),
                    buffer,
                    new UIntPtr(64u)).ToUInt64();
                if (IntPtr.Size == 8)
                {
                    // On 64-bit, State, Protect and Type sit at offsets 32, 36 and 40, so at least
                    // 44 bytes must have been written.
                    if (written < 44)
                        return false;
                    state = unchecked((uint)Marshal.ReadInt32(buffer, 32));
                    protect = unchecked((uint)Marshal.ReadInt32(buffer, 36));
                    type = unchecked((uint)Marshal.ReadInt32(buffer, 40));
                    return true;
                }
                // On 32-bit the offsets depend on the written count: 32 or more reads 20, 24 and
                // 28, while 28 to 31 reads 16, 20 and 24.
                if (written >= 32)
                {
                    state = unchecked((uint)Marshal.ReadInt32(buffer, 20));
                    protect = unchecked((uint)Marshal.ReadInt32(buffer, 24));
                    type = unchecked((uint)Marshal.ReadInt32(buffer, 28));
                    return true;
                }
                if (written >= 28)
                {
                    state = unchecked((uint)Marshal.ReadInt32(buffer, 16));
                    protect = unchecked((uint)Marshal.ReadInt32(buffer, 20));
                    type = unchecked((uint)Marshal.ReadInt32(buffer, 24));
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
