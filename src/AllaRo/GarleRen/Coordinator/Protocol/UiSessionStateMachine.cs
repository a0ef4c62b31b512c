/*
 * Tracks UI-started operations for each authenticated connection and lets a worker drive each
 * operation through a lease. UiSessionStateMachine keeps all of its state under one lock. Dispatch
 * hashes each mutating UI request and stores it so a resend replays. BeginPlay creates an
 * operation and its OperationLease. Worker calls succeed only while their lease is the current one
 * of the same service generation. CoordinatorSessionRegistry owns one generation's machines, must
 * register a connection before routing its requests, enforces limits and allows one unfinished
 * operation per identity. CoordinatorOperation binds a machine to a lease and forwards calls to
 * it.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace GarleRen.Coordinator.Protocol
{
    /// <summary>
    /// Validates one authenticated UI connection. The coordinator supplies the
    /// core asynchronous pipeline through OperationLease.
    /// </summary>
    public sealed class UiSessionStateMachine
    {
        /// <summary>
        /// Number of recorded request ids after which only one more request is accepted: a Cancel
        /// of the current unretired operation. The replay table is only ever added to in this
        /// class, so this caps its size per connection.
        /// </summary>
        public const int MaxMutatingRequests = 128;

        /// <summary>
        /// Connection identity this machine belongs to. Mutating commands require the exact
        /// connection; ReadStatus requires only the same logon.
        /// </summary>
        private readonly UiConnectionIdentity owner;
        /// <summary>
        /// Source of milliseconds for challenge deadlines. It is read through ReadClock, which
        /// treats a backward step as expiry.
        /// </summary>
        private readonly IMonotonicClock clock;
        /// <summary>
        /// Guards every field below. The challenge timer callback also takes it, so timer expiry
        /// never interleaves with UI or worker calls.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Replay cache keyed by request id. Each entry holds the request's SHA-256 digest, the
        /// first response and whether that request was accepted.
        /// </summary>
        private readonly Dictionary<Guid, ReplayEntry> requests = new Dictionary<Guid, ReplayEntry>();
        /// <summary>
        /// Every operation started on this connection. Entries are kept after retirement so
        /// ReadStatus and a duplicate Cancel can still find them.
        /// </summary>
        private readonly Dictionary<Guid, Snapshot> operations = new Dictionary<Guid, Snapshot>();
        /// <summary>
        /// Challenge ids issued to the current operation. BeginPlay clears it, so the reuse check
        /// and the 16-challenge cap apply per operation.
        /// </summary>
        private readonly HashSet<Guid> issuedChallenges = new HashSet<Guid>();
        /// <summary>
        /// Set once the connection closes. From then on mutating commands are refused, and
        /// ReadStatus is allowed from other connections of the same logon.
        /// </summary>
        private bool closed;
        /// <summary>
        /// Set when the single Cancel allowed beyond MaxMutatingRequests has been recorded.
        /// </summary>
        private bool reservedCancellationUsed;
        /// <summary>
        /// Lease of the most recent operation. Each BeginPlay replaces it, which invalidates every
        /// older lease because leases are compared by reference.
        /// </summary>
        private OperationLease currentLease;
        /// <summary>
        /// Mutable snapshot of the most recent operation; the same object is also stored in
        /// operations.
        /// </summary>
        private Snapshot current;
        /// <summary>
        /// Parameters of the BeginPlay request. They are held until the worker takes them or
        /// retirement discards them.
        /// </summary>
        private UiRequest pendingPlayRequest;
        /// <summary>
        /// True once the worker has taken the play request. Unclaimed retirement and
        /// IsRetiredWithoutClaim only succeed while it is false.
        /// </summary>
        private bool playRequestClaimed;
        /// <summary>
        /// Response text submitted by the UI and waiting for the worker to take it; null when
        /// nothing is pending.
        /// </summary>
        private string pendingChallengeResponse;
        /// <summary>
        /// Challenge id that the pending or last taken response answered. The worker must name it
        /// to accept or replace the challenge.
        /// </summary>
        private Guid submittedChallengeId;
        /// <summary>
        /// Absolute ReadClock deadline of the active challenge, or zero when there is none.
        /// </summary>
        private long challengeDeadline;
        /// <summary>
        /// Highest clock reading seen so far, used to detect a clock going backwards.
        /// </summary>
        private long lastClock;
        /// <summary>
        /// One-shot timer that retires the operation when the challenge deadline passes without any
        /// call noticing it.
        /// </summary>
        private Timer challengeTimer;
        /// <summary>
        /// Bumped on every clear, so a callback from a disposed or replaced timer sees a mismatch
        /// and does nothing.
        /// </summary>
        private long challengeTimerGeneration;

        public UiSessionStateMachine(UiConnectionIdentity owner, IMonotonicClock clock = null)
        {
            if (owner == null) throw new ArgumentNullException("owner");
            this.owner = owner;
            this.clock = clock ?? new CoordinatorMonotonicClock();
            // The first reading becomes the baseline for ReadClock. A clock that starts negative
            // is rejected.
            lastClock = this.clock.Milliseconds;
            if (lastClock < 0L) throw new ArgumentException("Invalid monotonic clock.", "clock");
        }

        /// <summary>
        /// Public entry that always allows BeginPlay. The registry instead calls
        /// DispatchWithBeginPermission to apply its per-identity limit.
        /// </summary>
        public UiResponse Dispatch(UiConnectionIdentity caller, UiRequest request)
        {
            return DispatchWithBeginPermission(caller, request, true);
        }

        /// <summary>
        /// Handles one UI request under the lock. It returns a response in every case except a null
        /// request or an unknown command, which throw. ReadStatus is answered from the operation
        /// table without touching the replay cache. Every other command is authorized against this
        /// exact connection, checked against earlier uses of its request id and digest, then
        /// recorded with its response.
        /// </summary>
        internal UiResponse DispatchWithBeginPermission(UiConnectionIdentity caller, UiRequest request, bool beginAllowed)
        {
            if (request == null) throw new ArgumentNullException("request");
            lock (sync)
            {
                // A caller from a different logon is refused for every command, including status
                // reads.
                if (!owner.SameLogon(caller)) return Reject(request.RequestId, UiErrorCode.Unauthorized);
                if (request.Command == UiCommand.ReadStatus)
                {
                    // A reconnecting session may observe its former operation
                    // while still being rejected for submission of new work.
                    if (!owner.SameConnection(caller) && !closed) return Reject(request.RequestId, UiErrorCode.Unauthorized);
                    // A request id already used for a mutating command cannot be reused for a
                    // status read.
                    if (requests.ContainsKey(request.RequestId)) return Reject(request.RequestId, UiErrorCode.RequestConflict);
                    Snapshot status;
                    if (!operations.TryGetValue(request.OperationId, out status))
                        return Reject(request.RequestId, UiErrorCode.UnknownOperation);
                    // Example: with snapshot Sequence 7, a LastEventSequence of 9 answers
                    // SequenceAhead, while 7 or less answers with the operation's own error.
                    return status.ToResponse(request.RequestId, request.LastEventSequence <= status.Sequence ? status.Error : UiErrorCode.SequenceAhead);
                }

                // Mutating commands need the exact connection, not just the same logon, and a
                // closed connection accepts none of them.
                if (!owner.SameConnection(caller)) return Reject(request.RequestId, UiErrorCode.Unauthorized);
                if (closed) return Reject(request.RequestId, UiErrorCode.ConnectionClosed);

                byte[] digest;
                // The digest covers the whole encoded request, so a resend with any field changed
                // counts as a conflict rather than a replay.
                using (SHA256 sha = SHA256.Create()) { digest = sha.ComputeHash(CoordinatorWireCodec.EncodeRequest(request)); }
                ReplayEntry previous;
                if (requests.TryGetValue(request.RequestId, out previous))
                {
                    // A request id is a command identity. Re-sending a
                    // ReturnToGame command must not resurrect a retired operation.
                    if (!EqualDigest(digest, previous.Digest) || request.Command == UiCommand.ReturnToGame)
                        return Reject(request.RequestId, UiErrorCode.RequestConflict);
                    Snapshot replayed;
                    // An accepted request replays with the operation's current state and error,
                    // not the stale first response. A rejected request gets back exactly what it
                    // received the first time.
                    return previous.Accepted && operations.TryGetValue(previous.Response.OperationId, out replayed)
                        ? replayed.ToResponse(request.RequestId, replayed.Error)
                        : previous.Response;
                }

                // Example: with 128 ids recorded, a Cancel for the current running operation is
                // still accepted once. A second such Cancel, or any other command, gets
                // RequestLimit. Because this check comes before the switch, even a first-time
                // BeginPlay is refused here.
                bool reserved = requests.Count >= MaxMutatingRequests;
                if (reserved)
                {
                    if (reservedCancellationUsed || request.Command != UiCommand.Cancel ||
                        current == null || request.OperationId != current.Id || current.State == UiOperationState.Retired)
                        return Reject(request.RequestId, UiErrorCode.RequestLimit);
                }

                bool accepted = false;
                UiResponse response;
                switch (request.Command)
                {
                    case UiCommand.BeginPlay:
                        // Busy applies when the registry denied a start, or when this connection
                        // still has an operation that has not reached Retired. A Retiring
                        // operation also blocks.
                        if (!beginAllowed ||
                            (current != null && current.State != UiOperationState.Retired))
                        {
                            response = Reject(request.RequestId, UiErrorCode.Busy);
                            break;
                        }
                        // Starting an operation replaces currentLease, so any lease held for an
                        // earlier operation fails IsCurrent from here on.
                        Guid id = Guid.NewGuid();
                        currentLease = new OperationLease(id, owner.ServiceGeneration);
                        current = new Snapshot(id);
                        operations.Add(id, current);
                        pendingPlayRequest = request;
                        playRequestClaimed = false;
                        // Challenge bookkeeping is per operation and starts empty for the new one.
                        issuedChallenges.Clear();
                        pendingChallengeResponse = null;
                        submittedChallengeId = Guid.Empty;
                        challengeDeadline = 0L;
                        accepted = true;
                        response = current.ToResponse(request.RequestId, UiErrorCode.None);
                        break;
                    // Accepted only for the current operation while it awaits the exact challenge
                    // it was given and the deadline has not passed. A late submission retires the
                    // operation with ChallengeExpired.
                    case UiCommand.SubmitChallenge:
                        if (current == null || request.OperationId != current.Id) response = Reject(request.RequestId, UiErrorCode.UnknownOperation);
                        else if (current.State != UiOperationState.AwaitingChallenge) response = current.ToResponse(request.RequestId, UiErrorCode.InvalidState);
                        else if (request.ChallengeId != current.ChallengeId) response = current.ToResponse(request.RequestId, UiErrorCode.ChallengeMismatch);
                        else if (ReadClock() >= challengeDeadline)
                        {
                            // Retire moves the operation to Retiring and signals the lease; the
                            // response reports that state.
                            Retire(UiErrorCode.ChallengeExpired);
                            response = current.ToResponse(request.RequestId, UiErrorCode.ChallengeExpired);
                        }
                        else
                        {
                            // The response is parked for the worker. Clearing ChallengeId stops a
                            // second submission for the same challenge from matching.
                            pendingChallengeResponse = request.ChallengeResponse;
                            submittedChallengeId = request.ChallengeId;
                            current.ChallengeId = Guid.Empty;
                            current.State = UiOperationState.ValidatingChallenge;
                            current.Sequence++;
                            accepted = true;
                            response = current.ToResponse(request.RequestId, UiErrorCode.None);
                        }
                        break;
                    case UiCommand.Cancel:
                        Snapshot cancelled;
                        // Any operation ever started on this connection can be named. Only the
                        // current unretired one is actually retired; older ones just report their
                        // snapshot.
                        if (!operations.TryGetValue(request.OperationId, out cancelled)) response = Reject(request.RequestId, UiErrorCode.UnknownOperation);
                        else
                        {
                            // Duplicate cancellation remains idempotent and
                            // returns the operation's current snapshot.
                            if (ReferenceEquals(cancelled, current) && current.State != UiOperationState.Retired) Retire(UiErrorCode.Cancelled);
                            // Cancel counts as accepted even when it changed nothing, so a replay
                            // reports the live snapshot.
                            accepted = true;
                            response = cancelled.ToResponse(request.RequestId, cancelled.Error);
                        }
                        break;
                    case UiCommand.ReturnToGame:
                        // ReturnToGame only checks that the current operation is Running and
                        // changes no state. The replay check above refuses a resend under the same
                        // id.
                        if (current == null || request.OperationId != current.Id) response = Reject(request.RequestId, UiErrorCode.UnknownOperation);
                        else if (current.State != UiOperationState.Running) response = current.ToResponse(request.RequestId, UiErrorCode.InvalidState);
                        else { accepted = true; response = current.ToResponse(request.RequestId, UiErrorCode.None); }
                        break;
                    // An unknown command throws before anything is recorded, so the replay cache
                    // is left unchanged.
                    default:
                        throw new ArgumentException("Unknown command.", "request");
                }
                // Rejections are recorded too. Reusing a request id after a refusal therefore
                // replays the same refusal instead of retrying.
                requests.Add(request.RequestId, new ReplayEntry(digest, response, accepted));
                // Consumes the single extra slot allowed beyond the limit.
                if (reserved) reservedCancellationUsed = true;
                return response;
            }
        }

        /// <summary>
        /// Returns the most recent lease even after retirement; the registry uses it at shutdown.
        /// </summary>
        public OperationLease GetCurrentOperationLease()
        {
            lock (sync) return currentLease;
        }

        /// <summary>
        /// True when no operation exists or the latest one is fully Retired. Retiring does not
        /// count, because its worker may still be running.
        /// </summary>
        internal bool IsQuiescent
        {
            get { lock (sync) return current == null || current.State == UiOperationState.Retired; }
        }

        internal bool ContainsOperation(Guid operationId)
        {
            lock (sync) return operations.ContainsKey(operationId);
        }

        /// <summary>
        /// Hands out the lease only for the latest operation; ids of earlier operations yield null.
        /// </summary>
        internal OperationLease FindCurrentLease(Guid operationId)
        {
            lock (sync) return currentLease != null && currentLease.OperationId == operationId ? currentLease : null;
        }

        internal bool CanContinue(OperationLease lease)
        {
            // Worker poll: false once the lease is stale, the connection has closed or retirement
            // has begun. As a side effect it retires an overdue challenge, so polling alone
            // enforces the deadline.
            lock (sync) return IsCurrent(lease) && !closed
                && current.State != UiOperationState.Retiring && current.State != UiOperationState.Retired && !ExpireChallengeIfNeeded();
        }

        /// <summary>
        /// First worker step. It hands over the BeginPlay parameters exactly once, and only while
        /// the operation is still Created.
        /// </summary>
        public bool TryTakePlayRequest(OperationLease lease, out string username, out PlayPreferences preferences)
        {
            lock (sync)
            {
                username = null; preferences = null;
                if (!IsCurrent(lease) || closed || current.State != UiOperationState.Created || pendingPlayRequest == null) return false;
                username = pendingPlayRequest.Username; preferences = pendingPlayRequest.Preferences;
                // Cleared so that a second call returns false and TryAdvance out of Created
                // becomes possible.
                pendingPlayRequest = null;
                // Marks the request as consumed by the worker, so an unclaimed
                // retirement can no longer be completed on its behalf.
                playRequestClaimed = true;
                return true;
            }
        }

        /// <summary>
        /// Moves along the fixed chain Created, Precheck, Preparing, Suspended, GuardReady,
        /// Running, with progress that never decreases. Example: from Precheck at 20 percent,
        /// TryAdvance(Precheck, Preparing, 35) succeeds and bumps Sequence, while passing 10 or 101
        /// fails.
        /// </summary>
        public bool TryAdvance(OperationLease lease, UiOperationState expected, UiOperationState next, byte progressPercent)
        {
            lock (sync)
            {
                if (!IsCurrent(lease) || closed || current.State != expected ||
                    progressPercent > 100 || progressPercent < current.Progress || !AllowedTransition(expected, next)) return false;
                // Leaving Created requires the play request to have been taken first.
                if (expected == UiOperationState.Created && pendingPlayRequest != null) return false;
                // Advancing clears any challenge id and error shown to the UI.
                current.State = next; current.Progress = progressPercent; current.Sequence++; current.ChallengeId = Guid.Empty;
                current.Error = UiErrorCode.None;
                return true;
            }
        }

        public bool TryIssueChallenge(OperationLease lease, Guid challengeId, TimeSpan timeToLive)
        {
            // The lifetime must be positive and at most five minutes, which also keeps it within
            // the int range the timer needs.
            if (challengeId == Guid.Empty || timeToLive.Ticks <= 0L || timeToLive > TimeSpan.FromMinutes(5))
                return false;
            lock (sync)
            {
                // A first challenge can only be issued from Precheck; later ones go through
                // TryReplaceChallenge.
                if (!IsCurrent(lease) || closed || current.State != UiOperationState.Precheck) return false;
                return IssueChallenge(challengeId, timeToLive);
            }
        }

        /// <summary>
        /// Completes a challenge round and moves straight to Preparing. It is allowed only after
        /// the worker took the response for that very challenge.
        /// </summary>
        public bool TryAcceptChallenge(OperationLease lease, Guid validatedChallengeId, byte progressPercent)
        {
            lock (sync)
            {
                if (!MatchesValidation(lease, validatedChallengeId) || progressPercent > 100 || progressPercent < current.Progress) return false;
                // Stops the expiry timer before leaving the challenge states.
                ClearChallengeTimer();
                current.State = UiOperationState.Preparing; current.Progress = progressPercent; current.Error = UiErrorCode.None; current.Sequence++;
                return true;
            }
        }

        /// <summary>
        /// Asks the UI again with a new challenge id after the worker has judged a response. The
        /// same lifetime bounds and the per-operation cap of 16 ids apply.
        /// </summary>
        public bool TryReplaceChallenge(OperationLease lease, Guid validatedChallengeId, Guid nextChallengeId, TimeSpan timeToLive)
        {
            if (nextChallengeId == Guid.Empty || timeToLive.Ticks <= 0L || timeToLive > TimeSpan.FromMinutes(5))
                return false;
            lock (sync)
            {
                return MatchesValidation(lease, validatedChallengeId) && IssueChallenge(nextChallengeId, timeToLive);
            }
        }

        /// <summary>
        /// Gives the worker the submitted response once. The challenge id it returns is the one
        /// TryAcceptChallenge or TryReplaceChallenge must be passed.
        /// </summary>
        public bool TryTakeChallengeResponse(OperationLease lease, out Guid challengeId, out string response)
        {
            lock (sync)
            {
                challengeId = Guid.Empty; response = null;
                // An overdue deadline retires the operation here instead of delivering a late
                // response.
                if (!IsCurrent(lease) || closed || current.State != UiOperationState.ValidatingChallenge ||
                    ExpireChallengeIfNeeded() || pendingChallengeResponse == null) return false;
                challengeId = submittedChallengeId;
                response = pendingChallengeResponse; pendingChallengeResponse = null;
                return true;
            }
        }

        /// <summary>
        /// Lets a worker force the deadline check. It returns true only if this call retired the
        /// operation.
        /// </summary>
        public bool TryExpireChallenge(OperationLease lease)
        {
            lock (sync) return IsCurrent(lease) && ExpireChallengeIfNeeded();
        }

        public bool TryReportProgress(OperationLease lease, byte progressPercent)
        {
            lock (sync)
            {
                // Reporting is refused once retirement has started or the connection has closed,
                // and for values above 100 or below the stored progress.
                if (!IsCurrent(lease) || closed || current.State == UiOperationState.Retiring || current.State == UiOperationState.Retired ||
                    progressPercent > 100 || progressPercent < current.Progress) return false;
                // Expiry is observed lazily.
                if (ExpireChallengeIfNeeded()) return false;
                // Example: at 40, reporting 40 succeeds without a new event, while 55 stores 55
                // and bumps Sequence.
                if (current.Progress != progressPercent) { current.Progress = progressPercent; current.Sequence++; }
                return true;
            }
        }

        public bool TryBeginRetirement(OperationLease lease, UiErrorCode reason)
        {
            // Only the listed reasons are accepted; any other code is refused before the lock is
            // taken.
            if (reason != UiErrorCode.None && reason != UiErrorCode.Cancelled &&
                reason != UiErrorCode.PeerLost && reason != UiErrorCode.PrecheckFailed && reason != UiErrorCode.AdmissionFailed &&
                reason != UiErrorCode.PreparationFailed && reason != UiErrorCode.GuardFailed &&
                reason != UiErrorCode.LeaseExpired && reason != UiErrorCode.InternalFailure &&
                reason != UiErrorCode.ServiceStopping && reason != UiErrorCode.ChallengeExpired) return false;
            lock (sync)
            {
                // A Retiring operation passes this check, and Retire then leaves it untouched, so
                // the first reason sticks.
                if (!IsCurrent(lease) || current.State == UiOperationState.Retired) return false;
                Retire(reason);
                return true;
            }
        }

        public bool TryCompleteRetirement(OperationLease lease)
        {
            lock (sync)
            {
                // Final worker step, allowed only after retirement began. Marking Retired makes
                // the machine quiescent and allows a new BeginPlay.
                if (!IsCurrent(lease) || current.State != UiOperationState.Retiring) return false;
                current.State = UiOperationState.Retired; current.Sequence++;
                return true;
            }
        }

        /// <summary>
        /// Finishes retirement for an operation whose worker never took the play request. Once the
        /// request has been taken, this fails and completion is left to TryCompleteRetirement.
        /// </summary>
        internal bool TryCompleteUnclaimedRetirement(OperationLease lease)
        {
            lock (sync)
            {
                if (!IsCurrent(lease) || current.State != UiOperationState.Retiring || playRequestClaimed) return false;
                current.State = UiOperationState.Retired; current.Sequence++;
                return true;
            }
        }

        internal bool IsRetiredWithoutClaim(OperationLease lease)
        {
            // True when the operation reached Retired without the play request ever being taken,
            // as after TryCompleteUnclaimedRetirement.
            lock (sync) return IsCurrent(lease) && current.State == UiOperationState.Retired && !playRequestClaimed;
        }

        /// <summary>
        /// Marks this connection closed once and retires any unfinished operation with PeerLost. A
        /// second close still returns true.
        /// </summary>
        public bool OnConnectionClosed(UiConnectionIdentity caller)
        {
            lock (sync)
            {
                if (!owner.SameConnection(caller)) return false;
                if (closed) return true;
                closed = true;
                if (current != null && current.State != UiOperationState.Retired) Retire(UiErrorCode.PeerLost);
                return true;
            }
        }

        /// <summary>
        /// Returns long.MaxValue when the clock goes backwards or negative, which makes every
        /// deadline comparison count as expired. Example: with a last reading of 5000, a new
        /// reading of 4990 gives MaxValue and leaves lastClock at 5000.
        /// </summary>
        private long ReadClock()
        {
            long now = clock.Milliseconds;
            if (now < lastClock || now < 0L) return long.MaxValue;
            lastClock = now;
            return now;
        }

        private bool IsCurrent(OperationLease lease)
        {
            // A lease is valid only if it is the very object issued for the latest operation and
            // its generation still matches the owner's.
            return lease != null && ReferenceEquals(lease, currentLease) && lease.ServiceGeneration == owner.ServiceGeneration;
        }

        private bool MatchesValidation(OperationLease lease, Guid challengeId)
        {
            // The response for exactly this challenge must already have been taken, so
            // pendingChallengeResponse is null, and the deadline must not have passed.
            return IsCurrent(lease) && !closed && current.State == UiOperationState.ValidatingChallenge &&
                challengeId != Guid.Empty && challengeId == submittedChallengeId && !ExpireChallengeIfNeeded() &&
                pendingChallengeResponse == null;
        }

        /// <summary>
        /// Outside the two challenge states this never retires. Inside them, reaching the deadline
        /// retires with ChallengeExpired and returns true, which callers treat as failure.
        /// </summary>
        private bool ExpireChallengeIfNeeded()
        {
            if ((current.State != UiOperationState.AwaitingChallenge &&
                 current.State != UiOperationState.ValidatingChallenge) || ReadClock() < challengeDeadline) return false;
            Retire(UiErrorCode.ChallengeExpired);
            return true;
        }

        private bool IssueChallenge(Guid challengeId, TimeSpan timeToLive)
        {
            // Each challenge identity is used once, and at most 16 challenges
            // are issued per operation.
            if (issuedChallenges.Contains(challengeId) || issuedChallenges.Count >= 16)
                return false;
            // Example: a reading of 1000 and a 1.5 ms lifetime give a ceiling of 2 ms and a
            // deadline of 1002.
            long now = ReadClock();
            long ttlMilliseconds = (long)Math.Ceiling(timeToLive.TotalMilliseconds);
            // Refuses a deadline that would not fit in a long, including after a MaxValue reading
            // from a backward clock step.
            if (now > long.MaxValue - ttlMilliseconds)
                return false;
            challengeDeadline = now + ttlMilliseconds;
            current.ChallengeId = challengeId; issuedChallenges.Add(challengeId);
            current.State = UiOperationState.AwaitingChallenge; current.Sequence++;
            ClearChallengeTimer();
            // The expiry captures the lease and the generation after clearing, so only this
            // timer's callback can act.
            var expiry = new ChallengeExpiry(currentLease, challengeTimerGeneration);
            // The timer fires once; the callback rearms it if it wakes early.
            challengeTimer = new Timer(ExpireChallengeFromTimer, expiry,
                checked((int)ttlMilliseconds), Timeout.Infinite);
            return true;
        }

        private void ClearChallengeTimer()
        {
            // Bumping the generation first means that a callback of the old timer that still runs
            // finds a mismatch and returns.
            challengeTimerGeneration++;
            Timer timer = challengeTimer;
            challengeTimer = null;
            if (timer != null) timer.Dispose();
        }

        /// <summary>
        /// Runs on a thread-pool thread under the same lock as every other call.
        /// </summary>
        private void ExpireChallengeFromTimer(object state)
        {
            var expiry = (ChallengeExpiry)state;
            lock (sync)
            {
                // Stale callbacks, from an older lease or a cleared timer, return without effect.
                if (!IsCurrent(expiry.Lease) || expiry.Generation != challengeTimerGeneration || challengeTimer == null)
                    return;
                try
                {
                    if (ExpireChallengeIfNeeded()) return;
                    // Example: a deadline of 10000 and a reading of 9200 rearm the timer for 800
                    // ms. Each wait is capped at 300000 ms.
                    long milliseconds = challengeDeadline - ReadClock();
                    if (milliseconds <= 0L) { Retire(UiErrorCode.ChallengeExpired); return; }
                    // There is one logical timer per challenge. A monotonic
                    // clock jump may cause an early wake, which rearms without
                    // weakening the hard deadline.
                    challengeTimer.Change((int)Math.Min(milliseconds, 300000L), Timeout.Infinite);
                }
                catch { Retire(UiErrorCode.InternalFailure); }
            }
        }

        private void Retire(UiErrorCode reason)
        {
            // Starts retirement only once; a second call while Retiring keeps the first reason.
            // Callers check beforehand that the operation is not already Retired.
            if (current.State == UiOperationState.Retiring) return;
            current.State = UiOperationState.Retiring; current.Error = reason; current.ChallengeId = Guid.Empty;
            // Drops any pending play request or challenge response so that neither can be taken
            // after retirement starts.
            pendingPlayRequest = null;
            pendingChallengeResponse = null; challengeDeadline = 0L; current.Sequence++;
            ClearChallengeTimer();
            // Signalling the lease is what lets the worker see cancellation and retirement.
            currentLease.SignalRetirement(reason);
        }

        /// <summary>
        /// The challenge states are not listed; they are entered and left only through the
        /// challenge methods.
        /// </summary>
        private static bool AllowedTransition(UiOperationState from, UiOperationState to)
        {
            return (from == UiOperationState.Created && to == UiOperationState.Precheck) ||
                   (from == UiOperationState.Precheck && to == UiOperationState.Preparing) ||
                   (from == UiOperationState.Preparing && to == UiOperationState.Suspended) ||
                   (from == UiOperationState.Suspended && to == UiOperationState.GuardReady) ||
                   (from == UiOperationState.GuardReady && to == UiOperationState.Running);
        }

        /// <summary>
        /// Rejections carry no operation id, state or sequence, only the request id and the error.
        /// </summary>
        private static UiResponse Reject(Guid requestId, UiErrorCode error)
        {
            return new UiResponse(requestId, Guid.Empty, UiOperationState.None, error, 0, 0L, Guid.Empty);
        }

        private static bool EqualDigest(byte[] left, byte[] right)
        {
            // Fixed-length protocol hashes; constant work until length diverges.
            int diff = left.Length ^ right.Length;
            // Example: lengths 32 and 31 give a nonzero diff from the lengths alone. With equal
            // lengths, every byte is compared whatever the position of the first mismatch.
            for (int i = 0; i < Math.Min(left.Length, right.Length); i++) diff |= left[i] ^ right[i];
            return diff == 0;
        }

        /// <summary>
        /// Timer state that binds a callback to the lease and timer generation it was created for.
        /// </summary>
        private sealed class ChallengeExpiry
        {
            internal readonly OperationLease Lease;
            internal readonly long Generation;
            internal ChallengeExpiry(OperationLease lease, long generation)
            {
                Lease = lease; Generation = generation;
            }
        }

        private sealed class ReplayEntry
        {
            internal readonly byte[] Digest; internal readonly UiResponse Response; internal readonly bool Accepted;
            internal ReplayEntry(byte[] digest, UiResponse response, bool accepted) { Digest = digest; Response = response; Accepted = accepted; }
        }

        /// <summary>
        /// Mutable status of one operation. Sequence starts at 1 and rises with each visible
        /// change, so the UI can detect missed events.
        /// </summary>
        private sealed class Snapshot
        {
            internal readonly Guid Id;
            internal UiOperationState State = UiOperationState.Created;
            internal long Sequence = 1L;
            internal UiErrorCode Error;
            internal byte Progress;
            internal Guid ChallengeId;

            internal Snapshot(Guid id) { Id = id; }
            /// <summary>
            /// The error comes from the caller, so one state can be reported with a different error
            /// per request.
            /// </summary>
            internal UiResponse ToResponse(Guid requestId, UiErrorCode error)
            {
                return new UiResponse(requestId, Id, State, error, Progress, Sequence, ChallengeId);
            }
        }
    }

    /// <summary>Service-generation tracker enforcing global connection limits.</summary>
    public sealed class CoordinatorSessionRegistry
    {
        /// <summary>
        /// Service generation that every registered identity must carry.
        /// </summary>
        private readonly Guid generation;
        private readonly IMonotonicClock clock;
        private readonly int maxIdentities;
        private readonly int maxConnections;
        private readonly int maxGenerationConnections;
        /// <summary>
        /// Set by BeginShutdown; it refuses new connections and mutating requests.
        /// </summary>
        private bool stopping;
        /// <summary>
        /// Set once a successor registry is created, so at most one successor exists.
        /// </summary>
        private bool generationReplaced;
        private readonly object sync = new object();
        /// <summary>
        /// Connections grouped by user, logon, session and generation. A scope's Active machine is
        /// the one whose operation counts against the one-per-identity limit.
        /// </summary>
        private readonly Dictionary<IdentityKey, IdentityScope> identities = new Dictionary<IdentityKey, IdentityScope>();
        private readonly Dictionary<Guid, Connection> connections = new Dictionary<Guid, Connection>();
        /// <summary>
        /// Every connection id ever registered in this generation. It is never pruned, so an id
        /// cannot be reused and the total is capped by maxGenerationConnections.
        /// </summary>
        private readonly HashSet<Guid> seenConnections = new HashSet<Guid>();

        private sealed class Connection
        {
            internal readonly UiConnectionIdentity Identity;
            internal readonly IdentityKey Key;
            internal readonly UiSessionStateMachine Machine;
            /// <summary>
            /// Set when the connection closed or shutdown began; the entry stays until
            /// TryForgetRetiredConnection removes it.
            /// </summary>
            internal bool Closed;
            internal Connection(UiConnectionIdentity identity, IdentityKey key, UiSessionStateMachine machine)
            {
                Identity = identity; Key = key; Machine = machine;
            }
        }

        private sealed class IdentityScope
        {
            /// <summary>
            /// Machine that most recently started an unfinished operation for this identity, or
            /// null.
            /// </summary>
            internal UiSessionStateMachine Active;
            internal readonly HashSet<Guid> Connections = new HashSet<Guid>();
        }

        private sealed class IdentityKey : IEquatable<IdentityKey>
        {
            private readonly string userSid, logonSid; private readonly int sessionId; private readonly Guid serviceGeneration;
            internal IdentityKey(UiConnectionIdentity identity)
            {
                userSid = identity.UserSid; logonSid = identity.LogonSid; sessionId = identity.SessionId; serviceGeneration = identity.ServiceGeneration;
            }
            public bool Equals(IdentityKey other)
            {
                return other != null && sessionId == other.sessionId && serviceGeneration == other.serviceGeneration &&
                    string.Equals(userSid, other.userSid, StringComparison.Ordinal) &&
                    string.Equals(logonSid, other.logonSid, StringComparison.Ordinal);
            }
            public override bool Equals(object value) { return Equals(value as IdentityKey); }
            public override int GetHashCode()
            {
                // Combines the four fields with multiply-by-397 and XOR, using ordinal hashing so
                // the result agrees with Equals.
                return ((StringComparer.Ordinal.GetHashCode(userSid) * 397 ^ StringComparer.Ordinal.GetHashCode(logonSid)) * 397 ^ sessionId) * 397 ^ serviceGeneration.GetHashCode();
            }
        }

        /// <summary>
        /// The defaults allow 32 identities, 128 live connections and 4096 connections per
        /// generation. The generation total may not be below the live limit.
        /// </summary>
        public CoordinatorSessionRegistry(Guid serviceGeneration, IMonotonicClock clock = null,
            int maxIdentities = 32, int maxConnections = 128, int maxGenerationConnections = 4096)
        {
            UiRequest.RequireId(serviceGeneration, "serviceGeneration");
            if (maxIdentities < 1 || maxIdentities > 256) throw new ArgumentOutOfRangeException("maxIdentities");
            if (maxConnections < 1 || maxConnections > 1024) throw new ArgumentOutOfRangeException("maxConnections");
            if (maxGenerationConnections < maxConnections || maxGenerationConnections > 65536)
                throw new ArgumentOutOfRangeException("maxGenerationConnections");
            generation = serviceGeneration; this.clock = clock ?? new CoordinatorMonotonicClock();
            this.maxIdentities = maxIdentities; this.maxConnections = maxConnections; this.maxGenerationConnections = maxGenerationConnections;
        }

        /// <summary>
        /// Establishes the owner of a newly accepted connection. The secure
        /// channel must call this before dispatching any request from that
        /// connection; otherwise the first request observed would authenticate
        /// ownership by value.
        /// </summary>
        public bool TryRegisterConnection(UiConnectionIdentity identity)
        {
            lock (sync)
            {
                // Only identities of this generation are accepted, and none once shutdown has
                // begun.
                if (identity == null || !identity.ServiceGeneration.Equals(generation) || stopping) return false;
                Connection existing;
                // Registering the same open connection again succeeds without change. A different
                // identity under a known id, or a closed connection, is refused.
                if (connections.TryGetValue(identity.ConnectionId, out existing)) return !existing.Closed && existing.Identity.SameConnection(identity);
                // Example: with the defaults, the 129th simultaneous connection is refused. After
                // 4096 registrations no new connection id is accepted in this generation, even if
                // all earlier ones were forgotten.
                if (connections.Count >= maxConnections || seenConnections.Count >= maxGenerationConnections ||
                    seenConnections.Contains(identity.ConnectionId)) return false;
                var key = new IdentityKey(identity);
                IdentityScope scope;
                bool newIdentity = !identities.TryGetValue(key, out scope);
                // A new identity needs a free slot; an existing identity may add connections up to
                // the global limit.
                if (newIdentity && identities.Count >= maxIdentities) return false;
                // The machine is created before any table changes, so a throwing constructor
                // leaves the registry unchanged.
                var machine = new UiSessionStateMachine(identity, clock);
                if (newIdentity) { scope = new IdentityScope(); identities.Add(key, scope); }
                connections.Add(identity.ConnectionId, new Connection(identity, key, machine));
                seenConnections.Add(identity.ConnectionId);
                scope.Connections.Add(identity.ConnectionId);
                return true;
            }
        }

        /// <summary>
        /// Routes a request after confirming the caller is a registered connection of this
        /// generation. ReadStatus may be served by any connection of the same identity, BeginPlay
        /// is gated by the identity's active machine, and other commands go straight to the
        /// caller's machine.
        /// </summary>
        public UiResponse Dispatch(UiConnectionIdentity caller, UiRequest request)
        {
            if (request == null) throw new ArgumentNullException("request");
            lock (sync)
            {
                Connection connection;
                if (!TryFind(caller, out connection)) return Reject(request.RequestId, UiErrorCode.Unauthorized);
                IdentityScope scope = identities[connection.Key];
                if (request.Command == UiCommand.ReadStatus)
                {
                    // Status reads come before the stopping and closed checks, so they still work
                    // during shutdown and after this connection has closed.
                    if (connection.Machine.ContainsOperation(request.OperationId))
                        return connection.Machine.Dispatch(caller, request);
                    // A reconnect must be able to poll its operation even
                    // after the foreground connection identifier changed.
                    foreach (Guid otherId in scope.Connections)
                    {
                        Connection other = connections[otherId];
                        // The other machine still applies its own checks, so another connection's
                        // operation is readable only once that connection has closed.
                        if (other.Machine.ContainsOperation(request.OperationId))
                            return other.Machine.Dispatch(caller, request);
                    }
                    return Reject(request.RequestId, UiErrorCode.UnknownOperation);
                }
                if (stopping) return Reject(request.RequestId, UiErrorCode.ServiceStopping);
                if (connection.Closed) return Reject(request.RequestId, UiErrorCode.ConnectionClosed);
                if (request.Command != UiCommand.BeginPlay)
                    return connection.Machine.Dispatch(caller, request);

                // Only one unfinished operation is allowed per authenticated
                // identity. While a cancelled worker is still quiescing on
                // another connection, Begin is refused.
                bool beginAllowed = scope.Active == null || ReferenceEquals(scope.Active, connection.Machine) || scope.Active.IsQuiescent;
                // Example: if connection A's operation is Retiring, B's BeginPlay gets Busy. Once
                // A's operation is Retired, B may start an operation and becomes Active.
                UiResponse response = connection.Machine.DispatchWithBeginPermission(caller, request, beginAllowed);
                // Active is taken only by a successful start whose operation is still unfinished.
                if (beginAllowed && response.Error == UiErrorCode.None && !connection.Machine.IsQuiescent)
                    scope.Active = connection.Machine;
                return response;
            }
        }

        /// <summary>Returns a generation-selected operation capability.</summary>
        public CoordinatorOperation GetWorkerOperation(UiConnectionIdentity owner, Guid operationId)
        {
            lock (sync)
            {
                Connection connection;
                // Returns null unless the owner is registered here and the id names that machine's
                // latest operation.
                if (!TryFind(owner, out connection)) return null;
                OperationLease lease = connection.Machine.FindCurrentLease(operationId);
                if (lease == null) return null;
                return new CoordinatorOperation(connection.Machine, lease);
            }
        }

        public bool OnConnectionClosed(UiConnectionIdentity identity)
        {
            lock (sync)
            {
                Connection connection;
                if (!TryFind(identity, out connection)) return false;
                // The machine retires any unfinished operation. The entry and the identity's
                // Active stay so the worker can finish and status remains readable.
                if (!connection.Machine.OnConnectionClosed(identity)) return false;
                connection.Closed = true;
                // Keep active ownership until a retiring worker has
                // actually quiesced.
                return true;
            }
        }

        /// <summary>
        /// Removes a closed identity only after its operation worker has quiesced.
        /// </summary>
        public bool TryForgetRetiredConnection(UiConnectionIdentity identity)
        {
            lock (sync)
            {
                Connection connection;
                // A closed connection whose operation is still Retiring stays registered; a later
                // call can remove it once the operation is Retired.
                if (!TryFind(identity, out connection) || !connection.Closed || !connection.Machine.IsQuiescent) return false;
                IdentityScope scope = identities[connection.Key];
                if (ReferenceEquals(scope.Active, connection.Machine)) scope.Active = null;
                scope.Connections.Remove(identity.ConnectionId);
                connections.Remove(identity.ConnectionId);
                // The identity slot is freed when its last connection goes, but the connection id
                // stays in seenConnections.
                if (scope.Connections.Count == 0) identities.Remove(connection.Key);
                return true;
            }
        }

        /// <summary>
        /// Retires every current operation with ServiceStopping, then closes each machine. The
        /// close finds the operation already Retiring, so PeerLost does not replace the reason.
        /// </summary>
        public void BeginShutdown()
        {
            lock (sync)
            {
                if (stopping) return;
                stopping = true;
                foreach (Connection connection in connections.Values)
                {
                    OperationLease lease = connection.Machine.GetCurrentOperationLease();
                    if (lease != null) connection.Machine.TryBeginRetirement(lease, UiErrorCode.ServiceStopping);
                    connection.Machine.OnConnectionClosed(connection.Identity);
                    connection.Closed = true;
                }
            }
        }

        /// <summary>
        /// True only after shutdown has begun and no machine has an operation short of Retired.
        /// </summary>
        public bool CanEndGeneration
        {
            get
            {
                lock (sync)
                {
                    if (!stopping) return false;
                    foreach (Connection connection in connections.Values)
                        if (!connection.Machine.IsQuiescent) return false;
                    return true;
                }
            }
        }

        /// <summary>
        /// Ends service access to this generation and creates an independent
        /// replacement. It fails while any operation remains active.
        /// </summary>
        public bool TryCreateNextGeneration(out CoordinatorSessionRegistry next)
        {
            lock (sync)
            {
                next = null;
                // Once a replacement exists, service ownership is transferred.
                if (generationReplaced || !CanEndGeneration) return false;
                // The successor shares the clock and limits but has a fresh generation, so
                // identities and leases of this generation are refused by it.
                next = new CoordinatorSessionRegistry(Guid.NewGuid(), clock,
                    maxIdentities, maxConnections, maxGenerationConnections);
                generationReplaced = true;
                return true;
            }
        }

        public Guid ServiceGeneration
        {
            get { return generation; }
        }

        private bool TryFind(UiConnectionIdentity identity, out Connection connection)
        {
            connection = null;
            // Finds a connection by id and then requires the full stored identity to match, so a
            // known id alone is not enough.
            return identity != null && identity.ServiceGeneration.Equals(generation) &&
                connections.TryGetValue(identity.ConnectionId, out connection) && connection.Identity.SameConnection(identity);
        }

        private static UiResponse Reject(Guid requestId, UiErrorCode error)
        {
            return new UiResponse(requestId, Guid.Empty, UiOperationState.None, error, 0, 0L, Guid.Empty);
        }
    }

    /// <summary>Worker-side, generation-bounded access to one operation lease.</summary>
    public sealed class CoordinatorOperation
    {
        private readonly UiSessionStateMachine machine;
        /// <summary>
        /// The lease is fixed at creation. Once a newer operation starts on the machine, every
        /// forwarded call fails its IsCurrent check.
        /// </summary>
        private readonly OperationLease lease;

        public Guid OperationId { get { return lease.OperationId; } }
        /// <summary>
        /// Polling this property also enforces an overdue challenge deadline.
        /// </summary>
        public bool CanContinue { get { return machine.CanContinue(lease); } }
        /// <summary>
        /// The token and task come from the lease, which Retire signals.
        /// </summary>
        public CancellationToken CancellationToken { get { return lease.CancellationToken; } }
        public Task<UiErrorCode> Retirement { get { return lease.Retirement; } }
        public bool IsRetiredWithoutClaim { get { return machine.IsRetiredWithoutClaim(lease); } }

        internal CoordinatorOperation(UiSessionStateMachine machine, OperationLease lease)
        {
            this.machine = machine; this.lease = lease;
        }
        /// <summary>
        /// Each method forwards to the machine with the bound lease, so all locking and validation
        /// stay in UiSessionStateMachine.
        /// </summary>
        public bool TryTakePlayRequest(out string username, out PlayPreferences preferences)
        { return machine.TryTakePlayRequest(lease, out username, out preferences); }
        public bool TryAdvance(UiOperationState expected, UiOperationState next, byte progress)
        { return machine.TryAdvance(lease, expected, next, progress); }
        public bool TryIssueChallenge(Guid challengeId, TimeSpan ttl) { return machine.TryIssueChallenge(lease, challengeId, ttl); }
        public bool TryTakeChallengeResponse(out Guid challengeId, out string response) { return machine.TryTakeChallengeResponse(lease, out challengeId, out response); }
        public bool TryAcceptChallenge(Guid validatedChallengeId, byte progress) { return machine.TryAcceptChallenge(lease, validatedChallengeId, progress); }
        public bool TryReplaceChallenge(Guid validatedChallengeId, Guid nextChallengeId, TimeSpan ttl) { return machine.TryReplaceChallenge(lease, validatedChallengeId, nextChallengeId, ttl); }
        public bool TryExpireChallenge() { return machine.TryExpireChallenge(lease); }
        public bool TryReportProgress(byte progress) { return machine.TryReportProgress(lease, progress); }
        public bool TryBeginRetirement(UiErrorCode reason) { return machine.TryBeginRetirement(lease, reason); }
        public bool TryCompleteRetirement() { return machine.TryCompleteRetirement(lease); }
        /// <summary>
        /// Fails once the play request has been taken, leaving completion to TryCompleteRetirement.
        /// </summary>
        public bool TryCompleteUnclaimedRetirement() { return machine.TryCompleteUnclaimedRetirement(lease); }
    }
}
