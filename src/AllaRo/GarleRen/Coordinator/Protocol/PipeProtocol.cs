/*
 * Connects a desktop UI process to a per-session coordinator named pipe and exchanges one request
 * and its single response frame at a time. ConnectAsync captures the UI process's own identity
 * (process handle, logon SID, token, session, birth value) and a verified coordinator peer, then
 * polls for the pipe until it opens or the connect deadline passes. SendAsync serializes callers
 * on a one-slot semaphore, writes the encoded request and reads back one length-prefixed
 * message-mode frame, re-checking the UI identity and the peer around every I/O wait. Any failure
 * once the gate is held closes the pipe, and closing starts a drain that takes the gate before
 * disposing the peer and process handle. UiResponseDeadline computes the time left for a response
 * read and gives a first BeginPlay a longer wait for its first byte.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace GarleRen.Coordinator.Protocol
{
    public sealed class LocalUiPipeClient : IDisposable
    {
        /// <summary>
        /// Access mask passed when opening the client end of the pipe.
        /// </summary>
        public const uint ClientPipeRights = 0x0012019Bu;
        /// <summary>
        /// Upper bound for the wait on the first byte of an initial BeginPlay response;
        /// ConnectAsync and UiResponseDeadline both cap against it.
        /// </summary>
        public const int MaximumInitialBeginResponseTimeoutMs = 120000;
        private readonly NamedPipeClientStream pipe;
        private readonly CoordinatorServicePeer peer;
        private readonly SafeProcessHandle uiProcess;
        private readonly uint uiPid;
        private readonly uint session;
        /// <summary>
        /// Captured at connect; RequireCurrent fails if ProcessBirth later returns a different
        /// value.
        /// </summary>
        private readonly ulong uiBirth;
        private readonly ClientNative.TokenIdentity uiToken;
        private readonly string logonSid;
        /// <summary>
        /// Guards closed and retirement, and makes RequireCurrent and ClosePipe mutually exclusive.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// One-slot gate: at most one request is in flight, and DrainAsync also takes it before
        /// releasing the peer.
        /// </summary>
        private readonly SemaphoreSlim serial = new SemaphoreSlim(1, 1);
        private readonly int timeoutMs;
        private readonly int initialBeginResponseTimeoutMs;
        /// <summary>
        /// IDs of non-ReadStatus requests already sent, capped at 8192 entries.
        /// </summary>
        private readonly HashSet<Guid> sentRequests = new HashSet<Guid>();
        private bool closed;
        /// <summary>
        /// Set by the first send attempt, whether or not that send succeeds.
        /// </summary>
        private bool hasSentRequest;
        /// <summary>
        /// Created once by StartDrainUnderLock and returned by CloseAsync.
        /// </summary>
        private Task retirement;

        public string PipeName { get; private set; }

        private LocalUiPipeClient(NamedPipeClientStream pipe, CoordinatorServicePeer peer,
            SafeProcessHandle ui, uint uiPid, uint session, ulong uiBirth,
            ClientNative.TokenIdentity uiToken, string logonSid, int timeout,
            int initialBeginTimeout)
        {
            this.pipe = pipe;
            this.peer = peer;
            uiProcess = ui;
            this.uiPid = uiPid;
            this.session = session;
            this.uiBirth = uiBirth;
            this.logonSid = logonSid;
            this.timeoutMs = timeout;
            PipeName = EndpointName(session);
            this.uiToken = uiToken;
            this.initialBeginResponseTimeoutMs = initialBeginTimeout;
        }

        public static string EndpointName(uint interactiveSessionId)
        {
            // Session 0 and values above int.MaxValue are rejected; for session 3 the name is
            // "GarleRen.Coordinator.UI.3".
            if (interactiveSessionId == 0 || interactiveSessionId > int.MaxValue)
                throw new ArgumentOutOfRangeException("interactiveSessionId");
            return "GarleRen.Coordinator.UI." +
                interactiveSessionId.ToString(CultureInfo.InvariantCulture);
        }

        public static async Task<LocalUiPipeClient> ConnectAsync(
            string expectedProtectedCoordinatorImagePath,
            CoordinatorImageVerifier verifyProtectedImage,
            CancellationToken cancellation,
            int ioTimeoutMs = 10000,
            int initialBeginResponseTimeoutMs = MaximumInitialBeginResponseTimeoutMs,
            int connectTimeoutMs = 30000)
        {
            // ioTimeoutMs must lie in 100..30000, and the initial wait must be at least
            // ioTimeoutMs and at most 120000; the defaults of 10000 and 120000 pass.
            if (ioTimeoutMs < 100 || ioTimeoutMs > 30000)
                throw new ArgumentOutOfRangeException("ioTimeoutMs");
            if (initialBeginResponseTimeoutMs < ioTimeoutMs ||
                initialBeginResponseTimeoutMs > MaximumInitialBeginResponseTimeoutMs)
                throw new ArgumentOutOfRangeException("initialBeginResponseTimeoutMs");
            if (connectTimeoutMs < 100 || connectTimeoutMs > 30000)
                throw new ArgumentOutOfRangeException("connectTimeoutMs");
            if (verifyProtectedImage == null)
                throw new ArgumentNullException("verifyProtectedImage");
            cancellation.ThrowIfCancellationRequested();
            // These locals are owned here until the client takes them; the finally disposes
            // whichever is still non-null.
            SafeProcessHandle ui = null;
            CoordinatorServicePeer peer = null;
            NamedPipeClientStream stream = null;
            try
            {
                uint uiPid = ClientNative.GetCurrentProcessId();
                ui = ClientNative.OpenProcess(0x00101000u, false, uiPid);
                ClientNative.RequireHandle(ui);
                uint session;
                string logon;
                ClientNative.TokenIdentity uiToken;
                // All three lookups must succeed, otherwise the caller is refused before any pipe
                // is opened.
                if (!WindowsUiPeerBinding.TryGetExpectedLogonSid(ui, out logon) ||
                    !ClientNative.TryPrimaryTokenIdentity(ui, out uiToken) ||
                    !ClientNative.ProcessIdToSessionId(uiPid, out session))
                    throw new UnauthorizedAccessException("Only an ordinary interactive UI caller is accepted.");
                ulong birth = ClientNative.ProcessBirth(ui, uiPid);
                string pipeName = EndpointName(session);
                // One stopwatch covers both the peer capture and the polling loop, so
                // connectTimeoutMs bounds the whole connect.
                Stopwatch deadline = Stopwatch.StartNew();
                peer = await Task.Run(() =>
                    CoordinatorServicePeer.Capture(expectedProtectedCoordinatorImagePath,
                        verifyProtectedImage)).ConfigureAwait(false);
                cancellation.ThrowIfCancellationRequested();
                // Checked right after the capture as well, since the capture itself may use up the
                // budget.
                if (deadline.ElapsedMilliseconds >= connectTimeoutMs)
                    throw new TimeoutException("Coordinator connection deadline expired.");
                while (true)
                {
                    cancellation.ThrowIfCancellationRequested();
                    // The peer is re-validated on every attempt, not only at capture.
                    peer.RequireCurrent();
                    if (deadline.ElapsedMilliseconds >= connectTimeoutMs)
                        throw new TimeoutException("Coordinator connection deadline expired.");
                    SafePipeHandle handle = ClientNative.OpenClientPipe(@"\\.\pipe\" + pipeName, ClientPipeRights);
                    if (handle != null && !handle.IsInvalid)
                    {
                        try
                        {
                            // Once wrapped in the stream, handle is set to null so the inner
                            // finally does not dispose a handle the stream now owns.
                            ClientNative.RequireClientMessagePipe(handle);
                            peer.BindPipe(handle);
                            stream = new NamedPipeClientStream(PipeDirection.InOut, true, true, handle);
                            handle = null;
                            stream.ReadMode = PipeTransmissionMode.Message;
                            break;
                        }
                        finally { if (handle != null) handle.Dispose(); }
                    }
                    // Reached only when the open gave null or an invalid handle; the error is read
                    // first, before the handle is disposed.
                    int err = Marshal.GetLastWin32Error();
                    if (handle != null) handle.Dispose();
                    // Only these two codes lead to a retry; any other error is thrown at once.
                    if (err != 2 && err != 231)
                        throw new Win32Exception(err);
                    // Waits min(50, remaining) ms but at least 1: with a 30000 ms budget and 29980
                    // ms elapsed it waits 20 ms, and once past the deadline it waits 1 ms and the
                    // loop top throws TimeoutException.
                    await Task.Delay((int)Math.Min(50, Math.Max(1, connectTimeoutMs - deadline.ElapsedMilliseconds)),
                        cancellation).ConfigureAwait(false);
                }
                var client = new LocalUiPipeClient(stream, peer, ui, uiPid, session, birth, uiToken, logon,
                    ioTimeoutMs, initialBeginResponseTimeoutMs);
                // If this check or the cancellation check throws, the locals are still set, so the
                // finally disposes stream, peer and process handle.
                client.RequireCurrent();
                cancellation.ThrowIfCancellationRequested();
                // Clearing the locals hands ownership to the client so the finally leaves them
                // open.
                stream = null;
                peer = null;
                ui = null;
                return client;
            }
            finally
            {
                if (stream != null) stream.Dispose();
                if (peer != null) peer.Dispose();
                if (ui != null) ui.Dispose();
            }
        }

        /// <summary>
        /// Sends one request and returns its matching response; the gate wait, the write and,
        /// except for an initial BeginPlay, the read all share one ioTimeoutMs budget.
        /// </summary>
        public async Task<UiResponse> SendAsync(UiRequest request, CancellationToken cancellation)
        {
            if (request == null) throw new ArgumentNullException("request");
            byte[] frame = CoordinatorWireCodec.EncodeRequest(request);
            Stopwatch deadline = Stopwatch.StartNew();
            bool acquired = false;
            bool initialBegin = false;
            try
            {
                // Time spent waiting for the gate counts against the same budget as the write.
                int remaining = timeoutMs - (int)deadline.ElapsedMilliseconds;
                if (remaining <= 0 || !await serial.WaitAsync(remaining, cancellation).ConfigureAwait(false))
                    throw new TimeoutException();
                acquired = true;
                RequireCurrent();
                cancellation.ThrowIfCancellationRequested();
                // A non-read request is recorded before it is written, so it can never be sent twice.
                RememberMutatingRequest(sentRequests, request);
                // The claim is made before the write, so a first BeginPlay whose write fails still
                // uses up the extended wait.
                initialBegin = ClaimInitialBeginResponse(ref hasSentRequest, request);
                await AwaitIo(pipe.WriteAsync(frame, 0, frame.Length), deadline, cancellation).ConfigureAwait(false);
                // For an initial BeginPlay the stopwatch restarts, so its longer window begins
                // after the write rather than including it.
                if (initialBegin) deadline = Stopwatch.StartNew();
                byte[] response = await ReadFrame(deadline, initialBegin, cancellation).ConfigureAwait(false);
                try
                {
                    UiResponse decoded = CoordinatorWireCodec.DecodeResponse(response);
                    // The request ID must always match; for commands other than BeginPlay the
                    // operation ID must match or be empty, while BeginPlay accepts any operation
                    // ID.
                    if (decoded.RequestId != request.RequestId ||
                        (request.Command != UiCommand.BeginPlay &&
                         decoded.OperationId != request.OperationId &&
                         decoded.OperationId != Guid.Empty))
                        throw new ProtocolFormatException();
                    RequireCurrent();
                    cancellation.ThrowIfCancellationRequested();
                    return decoded;
                }
                finally { Array.Clear(response, 0, response.Length); }
            }
            catch
            {
                // Any failure once the serial gate is held closes the pipe, so a response arriving
                // late can never be paired with a later request. A send that never got the gate
                // wrote nothing, and leaves the other caller's request alone.
                if (acquired) ClosePipe();
                throw;
            }
            finally
            {
                // The encoded request is cleared whether the send succeeded or failed.
                Array.Clear(frame, 0, frame.Length);
                if (acquired) serial.Release();
                // The client may have been closed while this send held the serial gate;
                // make sure the retirement drain is started.
                Monitor.Enter(sync);
                try { if (closed) StartDrainUnderLock(); }
                finally { Monitor.Exit(sync); }
            }
        }

        // Called only with the serial gate held, before the request is handed to a stream.
        internal static void RememberMutatingRequest(HashSet<Guid> history, UiRequest request)
        {
            if (history == null || request == null) throw new ArgumentNullException();
            // Checked before the ReadStatus exit, so a status read that reuses a recorded ID is
            // also rejected.
            if (history.Contains(request.RequestId))
                throw new InvalidOperationException("Request identity has already been sent.");
            // Status reads are not recorded and may be retried.
            if (request.Command == UiCommand.ReadStatus) return;
            // Once 8192 IDs are recorded, every further non-read request fails here before
            // anything is written.
            if (history.Count >= 8192 || !history.Add(request.RequestId))
                throw new InvalidOperationException("Mutating request limit was reached.");
        }

        // Only a BeginPlay sent as the very first request gets the extended initial response deadline.
        internal static bool ClaimInitialBeginResponse(ref bool hasSentRequest, UiRequest request)
        {
            if (request == null) throw new ArgumentNullException("request");
            // A BeginPlay as the first request returns true; after a first ReadStatus, a BeginPlay
            // returns false.
            bool initialBegin = !hasSentRequest &&
                                request.Command == UiCommand.BeginPlay;
            hasSentRequest = true;
            return initialBegin;
        }

        /// <summary>
        /// Reads one byte first so the deadline can latch the moment the response starts, then the
        /// rest of the four-byte prefix, then the body, requiring the message boundary to fall
        /// exactly at the frame end.
        /// </summary>
        private async Task<byte[]> ReadFrame(Stopwatch deadline, bool initialBegin,
            CancellationToken cancellation)
        {
            var responseDeadline = new UiResponseDeadline(initialBegin, timeoutMs,
                initialBeginResponseTimeoutMs);
            var prefix = new byte[4];
            await ReadExactly(prefix, 0, 1, deadline, cancellation, responseDeadline).ConfigureAwait(false);
            responseDeadline.ObserveFirstByte(deadline.ElapsedMilliseconds);
            // A message that ends inside the prefix is shorter than any valid frame.
            if (pipe.IsMessageComplete) throw new ProtocolFormatException();
            await ReadExactly(prefix, 1, 3, deadline, cancellation, responseDeadline).ConfigureAwait(false);
            if (pipe.IsMessageComplete) throw new ProtocolFormatException();
            int frameLength = CoordinatorWireCodec.GetFrameLength(prefix);
            // The full frame, prefix included, is sized from the codec's length; frameLength is
            // expected to count the four prefix bytes.
            var frame = new byte[frameLength];
            Buffer.BlockCopy(prefix, 0, frame, 0, 4);
            try
            {
                // When frameLength is 4 the count is zero and ReadExactly returns at once.
                await ReadExactly(frame, 4, frameLength - 4, deadline, cancellation, responseDeadline)
                    .ConfigureAwait(false);
                // Bytes left in the message past the frame length cause a rejection.
                if (!pipe.IsMessageComplete) throw new ProtocolFormatException();
                return frame;
            }
            catch
            {
                // A partly read frame is wiped before the error propagates.
                Array.Clear(frame, 0, frame.Length);
                throw;
            }
        }

        /// <summary>
        /// Loops because a pipe read may return fewer bytes than asked; in message mode, hitting a
        /// message boundary while bytes are still due means the message is too short.
        /// </summary>
        private async Task ReadExactly(byte[] buffer, int offset, int count, Stopwatch deadline,
            CancellationToken cancellation, UiResponseDeadline responseDeadline)
        {
            while (count != 0)
            {
                Task<int> pending = pipe.ReadAsync(buffer, offset, count);
                await AwaitIo(pending, deadline, cancellation, responseDeadline).ConfigureAwait(false);
                // AwaitIo has already seen the task finish; this await only yields its byte count.
                int read = await pending.ConfigureAwait(false);
                if (read == 0) throw new EndOfStreamException();
                offset += read;
                count -= read;
                if (count != 0 && pipe.IsMessageComplete) throw new ProtocolFormatException();
            }
        }

        /// <summary>
        /// Polls the pending I/O in slices of at most 50 ms, re-checking cancellation, caller
        /// identity and deadline each time; a completion that lands after the deadline still counts
        /// as a timeout.
        /// </summary>
        private async Task AwaitIo(Task pending, Stopwatch deadline, CancellationToken cancellation,
            UiResponseDeadline responseDeadline = null)
        {
            try
            {
                while (!pending.IsCompleted)
                {
                    cancellation.ThrowIfCancellationRequested();
                    RequireCurrent();
                    long remaining = responseDeadline == null
                        ? timeoutMs - deadline.ElapsedMilliseconds
                        : responseDeadline.RemainingMilliseconds(deadline.ElapsedMilliseconds);
                    if (remaining <= 0) throw new TimeoutException("Coordinator frame deadline expired.");
                    // A cancelled delay just ends the wait; the next loop pass throws from
                    // ThrowIfCancellationRequested.
                    await Task.WhenAny(pending, Task.Delay((int)Math.Min(remaining, 50),
                        cancellation)).ConfigureAwait(false);
                }
                await pending.ConfigureAwait(false);
                cancellation.ThrowIfCancellationRequested();
                RequireCurrent();
                long remainingAfter = responseDeadline == null
                    ? timeoutMs - deadline.ElapsedMilliseconds
                    : responseDeadline.RemainingMilliseconds(deadline.ElapsedMilliseconds);
                if (remainingAfter <= 0) throw new TimeoutException("Coordinator frame deadline expired.");
            }
            catch
            {
                // The pipe is closed first, then the pending I/O is awaited with its error
                // discarded, so it has settled before the original exception is rethrown.
                try { ClosePipe(); }
                finally { try { await pending.ConfigureAwait(false); } catch { } }
                throw;
            }
        }

        /// <summary>
        /// Fails with ObjectDisposedException once closed, and with UnauthorizedAccessException if
        /// the process birth, logon SID, token or session differ from the values captured at
        /// connect.
        /// </summary>
        private void RequireCurrent()
        {
            lock (sync)
            {
                if (closed) throw new ObjectDisposedException("LocalUiPipeClient");
                string sid;
                uint currentSession;
                ClientNative.TokenIdentity token;
                if (ClientNative.ProcessBirth(uiProcess, uiPid) != uiBirth ||
                    !WindowsUiPeerBinding.TryGetExpectedLogonSid(uiProcess, out sid) || sid != logonSid ||
                    !ClientNative.TryPrimaryTokenIdentity(uiProcess, out token) || !uiToken.Same(token) ||
                    !ClientNative.ProcessIdToSessionId(uiPid, out currentSession) || currentSession != session)
                    throw new UnauthorizedAccessException("UI caller lifetime is no longer admissible.");
                peer.RequireCurrent();
            }
        }
        /// <summary>
        /// Idempotent through closed; the pipe is always disposed, and if cancelling its I/O
        /// throws, the peer is asked to release the pipe before the exception propagates.
        /// </summary>
        private void ClosePipe()
        {
            lock (sync)
            {
                if (closed) return;
                closed = true;
                try { ClientNative.CancelOwnedPipeIo(pipe.SafePipeHandle); }
                catch
                {
                    peer.ReleasePipeForRetirement();
                    throw;
                }
                finally { pipe.Dispose(); }
            }
        }

        public Task CloseAsync()
        {
            // The drain is started even when ClosePipe throws, but in that case the exception
            // propagates and no task is returned.
            try { ClosePipe(); }
            finally { lock (sync) { StartDrainUnderLock(); } }
            lock (sync) { return retirement; }
        }

        // The drain waits for the serial gate, so the identity is released only after
        // the last admitted operation has finished.
        private void StartDrainUnderLock()
        {
            // Repeated calls keep the first drain task.
            if (retirement != null) return;
            retirement = DrainAsync();
        }

        private async Task DrainAsync()
        {
            // Waits without a timeout, so release cannot happen while a send still holds the gate.
            await serial.WaitAsync().ConfigureAwait(false);
            try { peer.Dispose(); uiProcess.Dispose(); }
            finally { serial.Release(); }
        }

        public void Dispose()
        {
            // Does not wait for the drain; the continuation runs only on a faulted task and reads
            // its Exception so the failure counts as observed.
            CloseAsync().ContinueWith(t => { var ignored = t.Exception; },
                CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion |
                TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
    }
    /// <summary>
    /// Tracks the time left for one response read, measured from the same stopwatch readings the
    /// caller passes in.
    /// </summary>
    internal sealed class UiResponseDeadline
    {
        private readonly bool initialBegin;
        private readonly int frameTimeoutMs;
        private readonly int initialTimeoutMs;
        /// <summary>
        /// -1 means no first byte has been observed yet.
        /// </summary>
        private long firstByteElapsedMs = -1;
        internal UiResponseDeadline(bool initialBegin, int frameTimeoutMs, int initialTimeoutMs)
        {
            // Same ranges as ConnectAsync enforces for the two timeouts.
            if (frameTimeoutMs < 100 || frameTimeoutMs > 30000 ||
                initialTimeoutMs < frameTimeoutMs ||
                initialTimeoutMs > LocalUiPipeClient.MaximumInitialBeginResponseTimeoutMs)
                throw new ArgumentOutOfRangeException();
            this.initialBegin = initialBegin;
            this.frameTimeoutMs = frameTimeoutMs;
            this.initialTimeoutMs = initialTimeoutMs;
        }
        internal long RemainingMilliseconds(long elapsedMs)
        {
            // Once latched, elapsed time may not be earlier than the first-byte reading.
            if (elapsedMs < 0 || (firstByteElapsedMs >= 0 && elapsedMs < firstByteElapsedMs))
                throw new ArgumentOutOfRangeException("elapsedMs");
            // Ordinary reads: with 10000 ms and 3000 ms elapsed, 7000 ms remain. Initial
            // BeginPlay: 120000 ms minus elapsed until the first byte; after a first byte at 90000
            // ms, at 95000 ms elapsed 10000 − 5000 = 5000 ms remain.
            if (!initialBegin) return frameTimeoutMs - elapsedMs;
            if (firstByteElapsedMs >= 0)
                return frameTimeoutMs - (elapsedMs - firstByteElapsedMs);
            return initialTimeoutMs - elapsedMs;
        }
        internal void ObserveFirstByte(long elapsedMs)
        {
            if (firstByteElapsedMs >= 0)
                throw new InvalidOperationException("Response frame deadline is already latched.");
            // A first byte arriving after its window has closed is treated as a timeout and is not
            // latched.
            if (RemainingMilliseconds(elapsedMs) <= 0)
                throw new TimeoutException("Coordinator initial response deadline expired.");
            firstByteElapsedMs = elapsedMs;
        }
    }
}
