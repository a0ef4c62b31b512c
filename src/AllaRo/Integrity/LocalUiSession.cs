/*
 * Opens a verified connection to the installed coordinator over a local pipe client, then sends UI
 * requests through it one at a time. OpenAsync verifies the installed generation and the
 * coordinator image and connects. Only after all of that succeeds does it build a session, which
 * then owns both resources. Each request goes through SendRequestAsync, which holds the serial
 * semaphore for one round trip and applies the reply to the shared PlaySession state. Any failed
 * request retires the whole session. Retirement runs once, and every caller shares the same
 * retirement task.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using App.Strings;
using GarleRen.Coordinator.Protocol;

namespace Integrity
{
    sealed class LocalUiSession : IDisposable
    {
        private readonly OwnedInstalledGeneration installed;
        private readonly LocalUiPipeClient client;
        /// <summary>
        /// Allows one request in flight at a time. RetireCoreAsync also takes it, so disposal never
        /// overlaps a send.
        /// </summary>
        private readonly SemaphoreSlim serial = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Cancelled by RetireAsync and linked into every request token, so waiting or sending
        /// requests stop once retirement begins.
        /// </summary>
        private readonly CancellationTokenSource closing = new CancellationTokenSource();
        private readonly PlaySession operation = new PlaySession();
        private readonly ChallengeTimer challengeLifetime = new ChallengeTimer();
        /// <summary>
        /// Guards closed and retirement.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Set only in RetireAsync, under sync. Once true, new requests are rejected.
        /// </summary>
        private bool closed;
        /// <summary>
        /// Holds the task of the first retirement. A non-null value means retirement has already
        /// started.
        /// </summary>
        private Task retirement;

        private LocalUiSession(OwnedInstalledGeneration installed, LocalUiPipeClient client)
        {
            this.installed = installed;
            this.client = client;
        }

        /// <summary>
        /// Ownership moves to the new session only on success: installed and client are set to null
        /// after construction, so the finally block releases them only if opening did not finish.
        /// The phase value records the last step reached, for diagnostics and for the user message.
        /// </summary>
        internal static async Task<LocalUiSession> OpenAsync(CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            OwnedInstalledGeneration installed = null;
            LocalUiPipeClient client = null;
            string phase = StringTable.aJK();
            try
            {
                try
                {
                    // Verification runs on the thread pool rather than on the caller's thread.
                    installed = await Task.Run(delegate {
                        return OwnedInstalledGeneration.FromInstalledCoordinator(
                            new CoordinatorImageVerifier(CoordinatorImage.Verify));
                    }).ConfigureAwait(false);
                    cancellation.ThrowIfCancellationRequested();
                    phase = StringTable.aJk();
                    ProtectedCoordinatorImage image = installed.Catalog.GetProtectedImage(OwnedProtectedImageRole.Coordinator,
                        new CoordinatorImageVerifier(CoordinatorImage.Verify));
                    phase = StringTable.yW();
                    client = await LocalUiPipeClient.ConnectAsync(image.ExpectedImagePath,
                        new CoordinatorImageVerifier(image.Verify),
                        cancellation,
                        30000,
                        120000,
                        30000).ConfigureAwait(false);
                    phase = StringTable.aJL();
                    // Confirms again, after the slow connect, that the installed generation is
                    // still current before the session takes ownership.
                    installed.RequireCurrent();
                    cancellation.ThrowIfCancellationRequested();
                    var connected = new LocalUiSession(installed, client);
                    // Cleared so the finally block does not close or dispose resources the session
                    // now owns.
                    installed = null;
                    client = null;
                    return connected;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation propagates unchanged, with no probe and no LaunchException.
                    throw;
                }
                catch (Exception raised)
                {
                    // The probe result is kept as LastFailure and also chooses the user-facing
                    // message below.
                    CoordinatorStatus last = CoordinatorStatus.Probe();
                    CoordinatorStatus.LastFailure = last;
                    // Building the note is best effort: any exception inside is swallowed, so the
                    // caller still sees the LaunchException.
                    try
                    {
                        // Unwraps one level of AggregateException so the reported type is the
                        // underlying failure.
                        Exception cause = raised is AggregateException && raised.InnerException != null
                            ? raised.InnerException : raised;
                        Win32Exception native = cause as Win32Exception;
                        // The note combines the phase, the exception type name, and a Win32 native
                        // error code when there is one. It adds the HResult for an IOException
                        // only when that HResult is nonzero, then the lowered-instance flag and
                        // the probe report.
                        string detail = StringTable.aJl() + phase + StringTable.Wm() + cause.GetType().Name
                            + (native == null ? StringTable.CachedText180() : StringTable.aJM() + native.NativeErrorCode.ToString(CultureInfo.InvariantCulture))
                            + (!(cause is IOException) || cause.HResult == 0
                                ? StringTable.CachedText180() : StringTable.aJm() + cause.HResult.ToString(StringTable.gW(), CultureInfo.InvariantCulture))
                            + StringTable.qT() + (HostEnvironment.IsLoweredInstance ? StringTable.qU() : StringTable.qt()) + StringTable.aJN() + last.BuildReport();
                        ReportClient.SetNote(detail);
                    }
                    catch
                    {
                    }
                    throw new LaunchException(UiErrorCode.CoordinatorUnavailable,
                        UnavailableMessage(phase, last));
                }
            }
            finally
            {
                // Non-null here only when opening failed after connecting. A failed close is
                // surfaced as a CoordinatorUnavailable LaunchException.
                if (client != null)
                {
                    try { await client.CloseAsync().ConfigureAwait(false); }
                    catch { throw new LaunchException(UiErrorCode.CoordinatorUnavailable); }
                }
                if (installed != null) installed.Dispose();
            }
        }

        /// <summary>
        /// The message is chosen by CoordinatorStatus.PickLaunchMessage from the phase, the probed
        /// status and the lowered-instance flag, with the generic CoordinatorUnavailable text also
        /// passed in.
        /// </summary>
        private static string UnavailableMessage(string phase, CoordinatorStatus status)
        {
            return CoordinatorStatus.PickLaunchMessage(phase, status, HostEnvironment.IsLoweredInstance,
                OperationStatus.GetErrorText(UiErrorCode.CoordinatorUnavailable));
        }

        /// <summary>
        /// Each public entry point wraps one PlaySession call as a delegate. SendRequestAsync runs
        /// that delegate only while holding serial, so building a request and applying its reply
        /// happen in order.
        /// </summary>
        internal Task<OperationStatus> BeginPlayAsync(
            string username,
            PlayPreferences preferences,
            CancellationToken cancellation)
        {
            return this.SendRequestAsync(delegate {
                return operation.BeginPlay(username, preferences);
            }, cancellation);
        }

        internal Task<OperationStatus> RespondToChallengeAsync(
            Guid challenge,
            string response,
            CancellationToken cancellation)
        {
            return this.SendRequestAsync(delegate {
                return operation.SubmitChallenge(challenge, response);
            }, cancellation);
        }

        internal Task<OperationStatus> PollStatusAsync(CancellationToken cancellation)
        {
            return this.SendRequestAsync(delegate {
                return operation.PollStatus();
            }, cancellation);
        }

        internal Task<OperationStatus> RequestCancelAsync(CancellationToken cancellation)
        {
            return this.SendRequestAsync(delegate {
                return operation.RequestCancel();
            }, cancellation);
        }

        internal Task<OperationStatus> ReturnToGameAsync(CancellationToken cancellation)
        {
            return this.SendRequestAsync(delegate {
                return operation.ReturnToGame();
            }, cancellation);
        }

        /// <summary>
        /// Steps in order: check closed and link the tokens, wait for serial, check currency,
        /// prepare, send, check currency again, apply the reply, then attach the challenge token.
        /// Failures map to Cancelled, Unauthorized or CoordinatorUnavailable. Every failure,
        /// including the caller's own cancellation, retires the session before throwing.
        /// </summary>
        private async Task<OperationStatus> SendRequestAsync(
            Func<UiRequest> prepare,
            CancellationToken cancellation)
        {
            OperationStatus status = null;
            UiErrorCode retiredFailure = UiErrorCode.None;
            bool serialHeld = false;
            CoordinatorStatus failureStatus = null;
            CancellationTokenSource request;
            lock (sync)
            {
                if (closed) throw new LaunchException(UiErrorCode.CoordinatorUnavailable);
                // Created under the lock that checks closed. Because closed is set before closing
                // is disposed, closing.Token is still valid here.
                request = CancellationTokenSource.CreateLinkedTokenSource(cancellation, closing.Token);
            }
            try
            {
                try
                {
                    await serial.WaitAsync(request.Token).ConfigureAwait(false);
                    // Records whether the wait succeeded, so the finally block releases serial
                    // only if it was acquired.
                    serialHeld = true;
                    EnsureCurrent();
                    request.Token.ThrowIfCancellationRequested();
                    UiRequest pending = prepare();
                    UiResponse response = await client.SendAsync(pending, request.Token).ConfigureAwait(false);
                    // Checked again after the round trip, because retirement or a generation
                    // change may happen while sending. In that case the reply is not applied.
                    EnsureCurrent();
                    request.Token.ThrowIfCancellationRequested();
                    status = operation.ApplyResponse(pending, response);
                    status.ChallengeCancellation = challengeLifetime.GetChallengeToken(response);
                }
                catch (OperationCanceledException)
                {
                    retiredFailure = UiErrorCode.Cancelled;
                }
                catch (UnauthorizedAccessException)
                {
                    retiredFailure = UiErrorCode.Unauthorized;
                }
                catch (Exception raised)
                {
                    retiredFailure = UiErrorCode.CoordinatorUnavailable;
                    try
                    {
                        CoordinatorStatus recorded = CoordinatorStatus.Probe();
                        string detail = StringTable.aJn() + raised.GetType().Name + StringTable.aJN() + recorded.BuildReport();
                        // When the probed status equals one particular table value, the code waits
                        // 1500 ms and probes again. The second report is appended, and the later
                        // probe becomes failureStatus.
                        if (recorded.Status == StringTable.yH())
                        {
                            try
                            {
                                await Task.Delay(1500).ConfigureAwait(false);
                            }
                            catch
                            {
                            }
                            failureStatus = CoordinatorStatus.Probe();
                            detail = detail + StringTable.aJO() + failureStatus.BuildReport();
                        }
                        else
                        {
                            failureStatus = recorded;
                        }
                        CoordinatorStatus.LastFailure = failureStatus;
                        ReportClient.SetNote(detail);
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    // Released before retiring: RetireCoreAsync waits on serial, so retiring while
                    // holding it would never finish.
                    if (serialHeld) serial.Release();
                }
            }
            finally
            {
                request.Dispose();
            }
            if (retiredFailure == UiErrorCode.None) return status;
            try
            {
                // Any retirement failure is rethrown as CoordinatorUnavailable.
                await RetireAsync().ConfigureAwait(false);
            }
            catch
            {
                throw new LaunchException(UiErrorCode.CoordinatorUnavailable);
            }
            // The detailed message is used only when a probe finished. If probing threw,
            // failureStatus stays null and the plain exception is thrown.
            if (retiredFailure == UiErrorCode.CoordinatorUnavailable && failureStatus != null)
                throw new LaunchException(retiredFailure, UnavailableMessage(StringTable.aJo(), failureStatus));
            throw new LaunchException(retiredFailure);
        }

        /// <summary>
        /// Checks closed both before and after RequireCurrent, so a retirement that starts during
        /// the check is still noticed. In SendRequestAsync, the ObjectDisposedException maps to
        /// CoordinatorUnavailable.
        /// </summary>
        private void EnsureCurrent()
        {
            lock (sync)
            {
                if (closed) throw new ObjectDisposedException(StringTable.vo());
            }
            installed.RequireCurrent();
            lock (sync)
            {
                if (closed) throw new ObjectDisposedException(StringTable.vo());
            }
        }

        /// <summary>
        /// The first caller marks the session closed, cancels closing and starts RetireCoreAsync.
        /// Every later caller receives the same task.
        /// </summary>
        internal Task RetireAsync()
        {
            TaskCompletionSource<bool> completion;
            lock (sync)
            {
                if (retirement != null) return retirement;
                closed = true;
                // RunContinuationsAsynchronously keeps awaiters' continuations off the thread that
                // completes the retirement.
                completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                retirement = completion.Task;
            }
            // Exceptions from Cancel, such as those thrown by registered callbacks, are swallowed
            // so retirement still proceeds.
            try { closing.Cancel(); }
            catch { }
            // Not awaited. Its outcome reaches callers only through completion.
            RetireCoreAsync(completion);
            return completion.Task;
        }

        /// <summary>
        /// On success the completion is set to true. Any failure ends it with a
        /// CoordinatorUnavailable LaunchException instead of the original exception.
        /// </summary>
        private async Task RetireCoreAsync(TaskCompletionSource<bool> completion)
        {
            try
            {
                // The client is closed before serial is taken, so a send that is stuck fails and
                // releases the lock. A failed close still releases the resources below, and its
                // failure is reported after that.
                Exception closeFailure = null;
                try { await client.CloseAsync().ConfigureAwait(false); }
                catch (Exception failure) { closeFailure = failure; }
                await serial.WaitAsync().ConfigureAwait(false);
                try
                {
                    // Disposed while holding serial, so no request is using the challenge timer,
                    // the installed generation or the closing source at that moment.
                    challengeLifetime.Dispose();
                    installed.Dispose();
                    closing.Dispose();
                }
                finally { serial.Release(); }
                if (closeFailure != null) throw closeFailure;
                completion.TrySetResult(true);
            }
            catch
            {
                completion.TrySetException(new LaunchException(UiErrorCode.CoordinatorUnavailable));
            }
        }

        /// <summary>
        /// Starts retirement without waiting for it. The continuation runs only on failure; reading
        /// Exception marks that failure as observed, so it is not reported as an unobserved task
        /// exception.
        /// </summary>
        public void Dispose()
        {
            RetireAsync().ContinueWith(delegate(Task ignored) { GC.KeepAlive(ignored.Exception); },
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
    }
}
