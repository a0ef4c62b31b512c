/*
 * Connects a worker process to a coordinator service over a named pipe whose name is built from
 * the current process id and its birth value, then exchanges length-prefixed messages over that
 * pipe. ConnectCoreAsync captures a CoordinatorServicePeer and retries opening the pipe for up to
 * 30 seconds. It then passes the stream, peer and process handle to a connection that owns them.
 * Every read and write re-checks the process birth, the token identity and the peer's lifetime
 * rule; any failure except CoordinatorRetiringException closes the pipe and starts a drain, which
 * disposes the peer and process once the reader and writer semaphores are free.
 * WriteFinalCleanupAndWaitForCloseAsync claims retirement and hands a 28-byte final message to
 * WorkerRetirementPipeClosure, which writes it and waits for the far end to close.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace GarleRen.Coordinator.Protocol
{
    /// <summary>
    /// The closed and retirementCloseClaimed flags are read and written only under sync. Reads and
    /// writes are serialized by separate semaphores, so one read and one write can be in flight at
    /// the same time.
    /// </summary>
    public sealed class OwnedWorkerServiceConnection : IDisposable {
        /// <summary>
        /// 16 * 1024 = 16384 bytes for ordinary connections; incident-store connections use 131072.
        /// </summary>
        public const int MaximumMessageBytes = 16 * 1024;
        private const int MaximumIncidentMessageBytes = 128 * 1024;
        /// <summary>
        /// Fixed at construction. It caps both the length a prefix may declare in MessageLength and
        /// the size of an outgoing message.
        /// </summary>
        private readonly int maximumMessageBytes;
        private readonly NamedPipeClientStream pipe;
        private readonly object sync = new object();
        /// <summary>
        /// Each semaphore admits one holder. DrainAsync takes both, so the peer and process are
        /// disposed only after any read or write in progress releases its semaphore.
        /// </summary>
        private readonly SemaphoreSlim reader = new SemaphoreSlim(1, 1), writer = new SemaphoreSlim(1, 1);
        private readonly CoordinatorServicePeer peer;
        private readonly SafeProcessHandle process;
        private readonly uint pid;
        private readonly ulong birth;
        private readonly ClientNative.TokenIdentity token;
        /// <summary>
        /// closed is set once by ClosePipe and never cleared. retirementCloseClaimed is set once
        /// the final cleanup has begun. After either flag is set, RequireLifetime throws
        /// ObjectDisposedException.
        /// </summary>
        private bool closed;private bool retirementCloseClaimed;
        /// <summary>
        /// Drain task, created at most once by StartDrainUnderLock and returned by CloseAsync.
        /// </summary>
        private Task retirement;
        public Guid ServiceEpoch { get; private set; }
        /// <summary>
        /// Only ConnectCoreAsync calls this constructor. ServiceEpoch takes the peer's BootEpoch as
        /// it was at that moment.
        /// </summary>
        private OwnedWorkerServiceConnection(NamedPipeClientStream pipe,CoordinatorServicePeer peer,
                SafeProcessHandle process,uint pid,ulong birth,
                ClientNative.TokenIdentity token,bool incidentStore) {
            this.pipe = pipe;this.peer = peer;this.process = process;this.pid = pid;
            this.birth = birth;this.token = token;ServiceEpoch = peer.BootEpoch;
            maximumMessageBytes=incidentStore?MaximumIncidentMessageBytes:MaximumMessageBytes;
        }
        public static Task<OwnedWorkerServiceConnection> ConnectAsync(
                string expectedServiceImage,CoordinatorImageVerifier verifier,
                CancellationToken cancellation) {
            return ConnectCoreAsync(expectedServiceImage,verifier,cancellation,false);
        }
        public static Task<OwnedWorkerServiceConnection> ConnectIncidentStoreAsync(
                string expectedServiceImage,CoordinatorImageVerifier verifier,
                CancellationToken cancellation) {
            return ConnectCoreAsync(expectedServiceImage,verifier,cancellation,true);
        }
        private static async Task<OwnedWorkerServiceConnection> ConnectCoreAsync(
                string expectedServiceImage,CoordinatorImageVerifier verifier,
                CancellationToken cancellation,bool incidentStore) {
            cancellation.ThrowIfCancellationRequested();
            // These locals own the resources until the end of the method. The finally disposes any
            // that are still non-null, so each is set to null only once the connection owns it.
            SafeProcessHandle process = null;CoordinatorServicePeer peer = null;
            NamedPipeClientStream stream = null;
            try {
                ClientNative.RequireNoImpersonation();
                uint pid = ClientNative.GetCurrentProcessId();
                // PROCESS_QUERY_LIMITED_INFORMATION | SYNCHRONIZE
                const uint access = 0x00001000u | 0x00100000u;
                // The handle is for the current process. The birth value read from it is the
                // reference that every later lifetime check compares against.
                process = ClientNative.OpenProcess(access, false, pid);
                ClientNative.RequireHandle(process);
                ulong birth = ClientNative.ProcessBirth(process, pid);
                ClientNative.TokenIdentity token;
                if (!ClientNative.TryPrimaryTokenIdentity(process, out token))
                    throw new UnauthorizedAccessException("Worker token identity unavailable.");
                // For example, a worker pipe with pid 1234 and birth 0x1A is named
                // GarleRen.Coordinator.Worker.1234.000000000000001A, because X16 pads the birth
                // value to 16 uppercase hex digits.
                string name=(incidentStore?"GarleRen.Coordinator.Incidents.":
                        "GarleRen.Coordinator.Worker.")
                    + pid.ToString(CultureInfo.InvariantCulture)
                    + "." + birth.ToString("X16",CultureInfo.InvariantCulture);
                // The clock starts before the peer is captured, so the 30-second limit also covers
                // the capture.
                Stopwatch deadline=Stopwatch.StartNew();
                // Capture runs on a thread-pool thread. The cancellation token is not passed to
                // it, so a capture already running is not interrupted.
                peer = await Task.Run(() =>
                        CoordinatorServicePeer.Capture(expectedServiceImage,verifier))
                    .ConfigureAwait(false);
                peer.RequireDirectParentOfCurrentProcess();
                // Each attempt checks cancellation, the peer and the deadline before opening the
                // pipe. Retryable failures wait 50 ms and try again.
                for (;;) {
                    cancellation.ThrowIfCancellationRequested();
                    peer.RequireCurrent();
                    if (deadline.ElapsedMilliseconds>=30000)
                        throw new TimeoutException("Worker bootstrap connection expired.");
                    SafePipeHandle handle=ClientNative.OpenClientPipe(
                        @"\\.\pipe\"+name,
                        LocalUiPipeClient.ClientPipeRights);
                    if (handle!=null && !handle.IsInvalid) {
                        try {
                            // handle is set to null as soon as the stream owns it. The finally
                            // therefore disposes the handle only if the check, BindPipe or the
                            // stream constructor threw.
                            ClientNative.RequireClientMessagePipe(handle);peer.BindPipe(handle);
                            stream=new NamedPipeClientStream(
                                    PipeDirection.InOut,true,true,handle);
                            // Message read mode lets IsMessageComplete report message boundaries,
                            // which the read path uses to reject truncated and overlong frames.
                            handle=null;stream.ReadMode=PipeTransmissionMode.Message;break;
                        } finally {
                            if (handle!=null) handle.Dispose();
                        }
                    }
                    // This line is reached only when the open returned a null or invalid handle,
                    // and the last error is read before anything else runs. Errors 2 and 231 are
                    // retried after the delay; any other error is thrown as a Win32Exception.
                    int error=Marshal.GetLastWin32Error();
                    if (handle!=null) handle.Dispose();
                    if (error!=2 && error!=231) throw new Win32Exception(error);
                    await Task.Delay(50,cancellation).ConfigureAwait(false);
                }
                OwnedWorkerServiceConnection connection=
                    new OwnedWorkerServiceConnection(
                        stream,peer,process,pid,birth,token,incidentStore);
                // The ownership locals are set to null only after these checks pass.
                connection.RequireCurrent();cancellation.ThrowIfCancellationRequested();
                stream=null;peer=null;process=null;return connection;
            } finally {
                if (stream!=null) stream.Dispose();
                if (peer!=null) peer.Dispose();
                if (process!=null) process.Dispose();
            }
        }
        /// <summary>
        /// Both variants run the same identity checks. They differ only in the flag passed to
        /// peer.RequireWorkerLifetime: true for active use, false for retained cleanup traffic.
        /// </summary>
        public void RequireCurrent() { RequireLifetime(true); }
        public void RequireRetainedForCleanup() { RequireLifetime(false); }
        public void RetireAdmission() { peer.RetireWorkerAdmission(); }
        /// <summary>
        /// The order is: the closed and claimed flags, impersonation, process birth, primary-token
        /// identity, then the peer. A CoordinatorRetiringException passes through and leaves the
        /// pipe open. Any other failure closes the pipe and starts the drain before it is rethrown.
        /// </summary>
        private void RequireLifetime(bool active) {
            lock (sync) {
                try {
                    if (closed || retirementCloseClaimed)
                        throw new ObjectDisposedException("OwnedWorkerServiceConnection");
                    ClientNative.RequireNoImpersonation();
                    ClientNative.TokenIdentity current;
                    if (ClientNative.ProcessBirth(process,pid)!=birth ||
                            !ClientNative.TryPrimaryTokenIdentity(process,out current) ||
                            !token.Same(current))
                        throw new UnauthorizedAccessException("Worker process/token changed.");
                    peer.RequireWorkerLifetime(active);
                } catch (CoordinatorRetiringException) {
                    throw;
                } catch {
                    // ClosePipe can throw. The finally still starts the drain in that case.
                    try { ClosePipe(); } finally { StartDrainUnderLock(); }
                    throw;
                }
            }
        }
        /// <summary>
        /// sync is re-entrant, so the nested locks taken by RequireCurrent succeed. Lifetime is
        /// checked both before and after the image check, so the image result is accepted only if
        /// the connection was current on both sides of it.
        /// </summary>
        public void RequireCataloguedServiceImage(ProtectedCoordinatorImage expected) {
            if (expected==null)
                throw new ArgumentNullException("expected");
            lock (sync) {
                try {
                    RequireCurrent();
                    peer.RequireImage(expected);
                    RequireCurrent();
                } catch (CoordinatorRetiringException) {
                    throw;
                } catch {
                    try { ClosePipe(); } finally { StartDrainUnderLock(); }
                    throw;
                }
            }
        }public Task WriteMessageAsync(byte[] message, CancellationToken cancellation) {
            // Ordinary writes require active lifetime. WriteRetainedCleanupMessageAsync goes
            // through the same path but requires only retained lifetime.
            return WriteMessageCoreAsync(message, cancellation, false);
        }
        public Task WriteRetainedCleanupMessageAsync(byte[] message,
                CancellationToken cancellation) {
            return WriteMessageCoreAsync(message,cancellation,true);
        }public async Task WriteFinalCleanupAndWaitForCloseAsync(
                byte[] message,CancellationToken cancellation) {
            // Allowed only on a connection with the ordinary size limit. The message must be
            // exactly 28 bytes, and its prefix must declare 28. The reader is taken before the
            // writer, the same order DrainAsync uses, and each wait is limited to 5 seconds.
            if (maximumMessageBytes != MaximumMessageBytes || message == null ||
                    message.Length != 28 || MessageLength(message) != 28)
                throw new InvalidDataException("Invalid final worker control message.");
            // The method writes a private copy so that later changes to the caller's array do not
            // affect it, and the finally can zero the copy.
            byte[] owned=(byte[])message.Clone();
            bool readAcquired=false,writeAcquired=false;
            try {
                if (!await reader.WaitAsync(5000, cancellation).ConfigureAwait(false))
                    throw new TimeoutException();
                readAcquired=true;
                if (!await writer.WaitAsync(5000, cancellation).ConfigureAwait(false))
                    throw new TimeoutException();
                writeAcquired=true;
                RequireRetainedForCleanup();cancellation.ThrowIfCancellationRequested();
                lock (sync) {
                    if (closed || retirementCloseClaimed)
                        throw new InvalidOperationException("Worker retirement is terminal.");
                    // The flag is set only after BeginWorkerRetirementClose returns. From then on,
                    // RequireLifetime rejects every normal read and write, so the final message is
                    // the last traffic on the pipe.
                    peer.BeginWorkerRetirementClose();retirementCloseClaimed=true;
                }
                using (CancellationTokenSource deadline =
                        CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
                    deadline.CancelAfter(5000);
                    // RequireRetirementIdentity serves as the identity check and ClosePipe as the
                    // I/O cancel action. The linked source limits the whole exchange to 5 seconds
                    // or the caller's cancellation, whichever comes first.
                    await WorkerRetirementPipeClosure.CompleteAsync(
                        pipe,owned,
                        RequireRetirementIdentity,
                        ClosePipe,
                        deadline.Token).ConfigureAwait(false);
                }
            } catch {
                ClosePipe();throw;
            } finally {
                // The copy is zeroed on every path, and the semaphores are released in the reverse
                // order of acquisition.
                Array.Clear(owned,0,owned.Length);
                if (writeAcquired) writer.Release();
                if (readAcquired) reader.Release();
                lock (sync) if (closed) StartDrainUnderLock();
            }
        }
        /// <summary>
        /// Repeats the identity checks of RequireLifetime, but requires the retirement claim to be
        /// set and asks the peer for retirement-close state. It does not close the pipe itself;
        /// CompleteAsync calls ClosePipe when this check fails.
        /// </summary>
        private void RequireRetirementIdentity() {
            lock (sync) {
                if (closed || !retirementCloseClaimed)
                    throw new ObjectDisposedException("OwnedWorkerServiceConnection");
                ClientNative.RequireNoImpersonation();
                ClientNative.TokenIdentity current;
                if (ClientNative.ProcessBirth(process,pid)!=birth ||
                        !ClientNative.TryPrimaryTokenIdentity(process,out current) ||
                        !token.Same(current))
                    throw new UnauthorizedAccessException("Worker process/token changed.");
                peer.RequireWorkerRetirementClose();
            }
        }private async Task WriteMessageCoreAsync(byte[] message,
                CancellationToken cancellation,bool cleanup) {
            // The first four bytes, read little-endian, must equal the array length, and that
            // length must lie between 28 and the limit. For example, a 40-byte message must begin
            // 0x28, 0, 0, 0.
            if (message==null || message.Length<28 ||
                    message.Length>maximumMessageBytes ||
                    MessageLength(message)!=message.Length)
                throw new InvalidDataException("Invalid worker control message.");
            byte[] owned=(byte[])message.Clone();bool acquired=false;
            try {
                // The writer wait is limited to 10 seconds. The fresh Stopwatch passed to AwaitIo
                // gives the write its own 10-second budget.
                if (!await writer.WaitAsync(10000,cancellation).ConfigureAwait(false))
                    throw new TimeoutException();
                acquired=true;RequireIoCurrent(cleanup);
                cancellation.ThrowIfCancellationRequested();
                await AwaitIo(pipe.WriteAsync(owned,0,owned.Length),
                    Stopwatch.StartNew(),cancellation,cleanup).ConfigureAwait(false);
            } catch (CoordinatorRetiringException) {
                throw;
            } catch {
                ClosePipe();throw;
            } finally {
                Array.Clear(owned,0,owned.Length);
                if (acquired) writer.Release();
                // The drain starts only once the pipe has been closed, whether by this call or by
                // another.
                lock (sync) if (closed) StartDrainUnderLock();
            }
        }
        public Task<byte[]> ReadMessageAsync(CancellationToken cancellation) {
            return ReadMessageCoreAsync(cancellation,false);
        }
        public Task<byte[]> ReadRetainedCleanupMessageAsync(
                CancellationToken cancellation) {
            return ReadMessageCoreAsync(cancellation,true);
        }private async Task<byte[]> ReadMessageCoreAsync(
                CancellationToken cancellation,bool cleanup) {
            bool acquired=false;byte[] message=null;byte[] prefix=new byte[4];
            try {
                if (!await reader.WaitAsync(10000,cancellation).ConfigureAwait(false))
                    throw new TimeoutException();
                acquired=true;RequireIoCurrent(cleanup);
                cancellation.ThrowIfCancellationRequested();
                // The first byte is read without a deadline, because AwaitIo gets a null
                // stopwatch. It waits indefinitely in 250 ms polls while it keeps checking
                // cancellation and lifetime. A message that ends after one byte is rejected.
                Task<int> first=pipe.ReadAsync(prefix,0,1);
                await AwaitIo(first,null,cancellation,cleanup).ConfigureAwait(false);
                if (await first.ConfigureAwait(false)!=1 || pipe.IsMessageComplete)
                    throw new EndOfStreamException();
                // Once the first byte has arrived, the rest of the frame must be received within
                // 10 seconds.
                Stopwatch deadline=Stopwatch.StartNew();
                await ReadExactly(prefix,1,3,deadline,cancellation,cleanup)
                    .ConfigureAwait(false);
                // A valid message is at least 28 bytes, so the pipe message must still be open
                // after the 4-byte prefix.
                if (pipe.IsMessageComplete)
                    throw new InvalidDataException("Truncated worker message.");
                // MessageLength checks the range. For example, a prefix of 0x20, 0, 0, 0 allocates
                // 32 bytes, copies the prefix, and reads the remaining 28 bytes.
                message=new byte[MessageLength(prefix)];
                Buffer.BlockCopy(prefix,0,message,0,4);
                await ReadExactly(message,4,message.Length-4,deadline,cancellation,cleanup)
                    .ConfigureAwait(false);
                // After the declared length has been read, the pipe message must be complete.
                // Leftover bytes mean the sender sent more than it declared.
                if (!pipe.IsMessageComplete)
                    throw new InvalidDataException("Overlong worker message.");
                RequireIoCurrent(cleanup);cancellation.ThrowIfCancellationRequested();
                // message is set to null so the finally does not zero the array being returned. On
                // failure, the partly filled buffer is zeroed.
                byte[] result=message;message=null;return result;
            } catch (CoordinatorRetiringException) {
                throw;
            } catch {
                ClosePipe();throw;
            } finally {
                Array.Clear(prefix,0,prefix.Length);
                if (message!=null) Array.Clear(message,0,message.Length);
                if (acquired) reader.Release();
                lock (sync) if (closed) StartDrainUnderLock();
            }
        }
        /// <summary>
        /// Decodes little-endian: bytes 0x1C, 0x00, 0x00, 0x00 give 28. The value must lie between
        /// 28 and the limit, so the checked cast cannot overflow.
        /// </summary>
        private int MessageLength(byte[] prefix) {
            if (prefix==null || prefix.Length<4)
                throw new InvalidDataException();
            uint value=(uint)prefix[0] | ((uint)prefix[1]<<8) | ((uint)prefix[2]<<16) |
                ((uint)prefix[3]<<24);
            if (value<28 || value>(uint)maximumMessageBytes)
                throw new InvalidDataException();
            return checked((int)value);
        }
        private void RequireIoCurrent(bool cleanup){
            if(cleanup) RequireRetainedForCleanup();else RequireCurrent();}
        /// <summary>
        /// Loops until count bytes have arrived. A zero-byte read means end of stream. If the pipe
        /// message completes while bytes are still owed, the frame is truncated.
        /// </summary>
        private async Task ReadExactly(
                byte[] buffer,int offset,int count,
                Stopwatch deadline,CancellationToken cancellation,bool cleanup) {
            while (count>0) {
                Task<int> pending=pipe.ReadAsync(buffer,offset,count);
                await AwaitIo(pending,deadline,cancellation,cleanup)
                    .ConfigureAwait(false);
                int read=await pending.ConfigureAwait(false);
                if (read<=0) throw new EndOfStreamException();
                offset+=read;count-=read;
                if (count>0 && pipe.IsMessageComplete)
                    throw new InvalidDataException("Truncated worker message.");
            }
        }
        /// <summary>
        /// Polls in steps of at most 250 ms and checks cancellation and lifetime at each step. With
        /// a null stopwatch, remaining is always 250, so there is no timeout. Otherwise remaining
        /// is 10000 minus the elapsed time: at 9900 ms it waits 100 ms, and from 10000 ms on it
        /// throws.
        /// </summary>
        private async Task AwaitIo(Task pending,Stopwatch deadline,
                CancellationToken cancellation,bool cleanup) {
            try {
                while (!pending.IsCompleted) {
                    cancellation.ThrowIfCancellationRequested();
                    RequireIoCurrent(cleanup);
                    long remaining=deadline==null ? 250 : 10000 - deadline.ElapsedMilliseconds;
                    if (remaining<=0)
                        throw new TimeoutException("Worker control frame expired.");
                    await Task.WhenAny(pending,Task.Delay((int)Math.Min(250,remaining),
                        cancellation)).ConfigureAwait(false);
                }
                // Awaiting the completed task surfaces its exception. The final checks reject an
                // operation that finished after cancellation, after a lifetime change or past the
                // 10-second mark.
                await pending.ConfigureAwait(false);
                cancellation.ThrowIfCancellationRequested();
                RequireIoCurrent(cleanup);
                if (deadline!=null && deadline.ElapsedMilliseconds>=10000)
                    throw new TimeoutException("Worker control frame expired.");
            } catch {
                // ClosePipe cancels the pipe I/O and disposes the pipe. Awaiting the pending task
                // afterwards, with its error ignored, makes sure the operation has finished before
                // the caller releases its semaphore.
                try { ClosePipe(); }
                finally { try { await pending.ConfigureAwait(false); } catch { } }
                throw;
            }
        }
        private void ClosePipe() {
            lock (sync) {
                // closed is set before any step that can throw, so repeated calls return
                // immediately. The pipe is disposed even if cancelling its I/O fails; in that case
                // the peer is first told to release the pipe.
                if (closed) return;
                closed=true;
                try { ClientNative.CancelOwnedPipeIo(pipe.SafePipeHandle); } catch {
                    peer.ReleasePipeForRetirement();throw;
                } finally { pipe.Dispose(); }
            }
        }
        /// <summary>
        /// The drain is started even if ClosePipe throws, and the returned task completes once the
        /// peer and process are disposed.
        /// </summary>
        public Task CloseAsync() {
            try { ClosePipe(); } finally { lock (sync) StartDrainUnderLock(); }
            lock (sync) return retirement;
        }private void StartDrainUnderLock() {
            if (retirement==null) retirement=DrainAsync();
        }
        /// <summary>
        /// The semaphore waits have no timeout, so disposal waits for any in-flight read or write
        /// to release. The pipe itself is disposed by ClosePipe, not here.
        /// </summary>
        private async Task DrainAsync() {
            await reader.WaitAsync().ConfigureAwait(false);
            try {
                await writer.WaitAsync().ConfigureAwait(false);
                try { peer.Dispose(); process.Dispose(); } finally { writer.Release(); }
            } finally {
                reader.Release();
            }
        }
        public void Dispose() {
            // Dispose does not wait for the drain. The continuation runs only if the drain faults,
            // and reading t.Exception marks that fault as observed.
            CloseAsync().ContinueWith(t => { GC.KeepAlive(t.Exception); },
                CancellationToken.None,TaskContinuationOptions.ExecuteSynchronously |
                TaskContinuationOptions.NotOnCanceled |
                TaskContinuationOptions.NotOnRanToCompletion,TaskScheduler.Default);
        }
    }
    /// <summary>
    /// Writes the final message, then issues a one-byte read. Success requires a zero-byte read or
    /// one of the two closed-pipe errors. Any data that arrives is rejected. The identity callback
    /// runs before, during and after each step.
    /// </summary>
    internal static class WorkerRetirementPipeClosure
    {
        internal static async Task CompleteAsync(
                Stream stream,byte[] finalMessage,
                Action requireIdentity,Action cancelOwnedIo,
                CancellationToken cancellation) {
            // Throws without naming which argument was null.
            if (stream == null || finalMessage == null ||
                    requireIdentity == null || cancelOwnedIo == null)
                throw new ArgumentNullException();
            byte[] probe=new byte[1];Task pending=null;
            try {
                cancellation.ThrowIfCancellationRequested();requireIdentity();
                // pending is set to null once the write has been observed, so the catch does not
                // await the same write again.
                pending=stream.WriteAsync(finalMessage,0,finalMessage.Length);
                await AwaitIo(pending,requireIdentity,cancellation)
                    .ConfigureAwait(false);pending=null;
                Task<int> close=null;bool disconnected=false;
                // ReadAsync can throw synchronously if the pipe is already closed. That error is
                // treated as a disconnect.
                try { close=stream.ReadAsync(probe,0,1);pending=close; }
                catch (IOException error) when (IsClosedPipe(error)) {
                    disconnected=true;
                }
                if (!disconnected) {
                    // AwaitCompletion only waits. The await below collects the byte count, or the
                    // closed-pipe error that counts as a disconnect.
                    await AwaitCompletion(close,requireIdentity,cancellation)
                        .ConfigureAwait(false);
                    int count=-1;
                    try { count=await close.ConfigureAwait(false); }
                    catch (IOException error) when (IsClosedPipe(error)) {
                        disconnected=true;
                    }
                    if (!disconnected && count!=0)
                        throw new InvalidDataException(
                            "Data followed final worker retirement.");
                }
                pending=null;
                cancellation.ThrowIfCancellationRequested();requireIdentity();
            } catch {
                // On any failure, owned I/O is cancelled first, then any pending operation is
                // awaited with its error ignored. The original exception is then rethrown.
                try { cancelOwnedIo(); } finally {
                    if (pending!=null)
                        try { await pending.ConfigureAwait(false); } catch { }
                }
                throw;
            } finally {
                Array.Clear(probe,0,probe.Length);
            }
        }
        /// <summary>
        /// Only these two HRESULT values count as a closed pipe. Any other IOException propagates.
        /// </summary>
        private static bool IsClosedPipe(IOException error) {
            return error.HResult==unchecked((int)0x8007006d) ||
                   error.HResult==unchecked((int)0x800700e9);
        }
        private static async Task AwaitIo(Task pending,
                Action requireIdentity,CancellationToken cancellation) {
            // Waits for completion, observes the result, then repeats the cancellation and
            // identity checks.
            await AwaitCompletion(pending,requireIdentity,cancellation)
                .ConfigureAwait(false);
            await pending.ConfigureAwait(false);cancellation.ThrowIfCancellationRequested();
            requireIdentity();
        }private static async Task AwaitCompletion(Task pending,
                Action requireIdentity,CancellationToken cancellation) {
            // Polls every 100 ms and has no deadline of its own. The time limit comes only from
            // the cancellation token, which WriteFinalCleanupAndWaitForCloseAsync links to a
            // 5-second cancel.
            while (!pending.IsCompleted) {
                cancellation.ThrowIfCancellationRequested();requireIdentity();
                await Task.WhenAny(pending,Task.Delay(100,
                    cancellation)).ConfigureAwait(false);
            }
        }
    }
    /// <summary>
    /// Immutable after construction, and only code in the same assembly can create it.
    /// </summary>
    public sealed class GenerationCatalogEntry {
        public string Name { get; private set; }public bool MustBeAbsent { get; private set; }
        public ulong Size { get; private set; }public string Sha256 { get; private set; }
        internal GenerationCatalogEntry(string name,bool absent,ulong size,byte[] digest) {
            // BitConverter.ToString formats bytes as dash-separated uppercase pairs, so the digest
            // bytes 0xAB, 0x01 become "AB-01", which is stored as "ab01".
            Name=name;MustBeAbsent=absent;Size=size;Sha256=
                BitConverter.ToString(digest).Replace("-","").ToLowerInvariant();
        }
    }
}
