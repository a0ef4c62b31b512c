using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using App.Strings;
using GarleRen.Coordinator.Protocol;
using Integrity;
using Xunit;

namespace AllaRo.Tests
{
    /// <summary>
    /// Drives one play operation through the registry, the wire codec and PlaySession, and covers
    /// the challenge timer and the status report text.
    /// </summary>
    public class CoordinatorSessionTests
    {
        private const string User = "S-1-5-21-1-2-3-1001", Logon = "S-1-5-5-0-4242";

        /// <summary>
        /// A settable clock lets the test put the challenge display time exactly one millisecond
        /// short of its limit and then exactly on it.
        /// </summary>
        private sealed class Clock : IMonotonicClock
        {
            public long Milliseconds { get; set; }
        }

        [Fact]
        public async Task PlayOperationRunsOverTheWireFromBeginPlayToRetirement()
        {
            Guid generation = Guid.NewGuid();
            var registry = new CoordinatorSessionRegistry(generation);
            var caller = new UiConnectionIdentity(User, Logon, 1, Guid.NewGuid(), generation);
            Assert.True(registry.TryRegisterConnection(caller));
            var play = new PlaySession();
            UiResponse last = null;
            // Each request and response is encoded and decoded, so this covers the wire format as
            // well as the registry. PlaySession sees only the decoded response.
            Func<UiRequest, OperationStatus> send = request =>
            {
                UiRequest received = CoordinatorWireCodec.DecodeRequest(CoordinatorWireCodec.EncodeRequest(request));
                last = CoordinatorWireCodec.DecodeResponse(CoordinatorWireCodec.EncodeResponse(registry.Dispatch(caller, received)));
                return play.ApplyResponse(request, last);
            };
            var preferences = new PlayPreferences(2048, 1280, 720, true);

            Assert.Equal(UiOperationState.Created, send(play.BeginPlay("Steve_1", preferences)).State);
            Guid id = last.OperationId;
            // The worker side moves the state machine directly, and the launcher side only
            // observes it through polls.
            CoordinatorOperation worker = registry.GetWorkerOperation(caller, id);
            string username; PlayPreferences taken;
            Assert.True(worker.TryTakePlayRequest(out username, out taken));
            Assert.Equal("Steve_1", username);
            Assert.Equal(2048, taken.MemoryMiB);
            Assert.True(taken.Fullscreen);
            // Each advance names the state it expects to leave and succeeds only from that state.
            Assert.True(worker.TryAdvance(UiOperationState.Created, UiOperationState.Precheck, 10));
            Guid challenge = Guid.NewGuid();
            Assert.True(worker.TryIssueChallenge(challenge, TimeSpan.FromMinutes(1)));

            OperationStatus status = send(play.PollStatus());
            Assert.Equal(UiOperationState.AwaitingChallenge, status.State);
            Assert.Equal(challenge, status.ChallengeId);
            // A status read that claims a sequence past the last event is refused rather than
            // answered.
            Assert.Equal(UiErrorCode.SequenceAhead, registry.Dispatch(caller, UiRequest.ReadStatus(Guid.NewGuid(), id, last.EventSequence + 1)).Error);
            // The answer must name the challenge currently shown. A fresh id is a mismatch even
            // when the token is right.
            Assert.Equal(UiErrorCode.ChallengeMismatch, registry.Dispatch(caller, UiRequest.SubmitChallenge(Guid.NewGuid(), id, Guid.NewGuid(), "token-1")).Error);
            Assert.Equal(UiOperationState.ValidatingChallenge, send(play.SubmitChallenge(status.ChallengeId, "token-1")).State);
            Guid answered; string answer;
            Assert.True(worker.TryTakeChallengeResponse(out answered, out answer));
            Assert.Equal("token-1", answer);
            // Accepting the challenge leaves the operation in Preparing, which is where the next
            // advance starts.
            Assert.True(worker.TryAcceptChallenge(answered, 40));
            Assert.True(worker.TryAdvance(UiOperationState.Preparing, UiOperationState.Suspended, 60));
            Assert.True(worker.TryAdvance(UiOperationState.Suspended, UiOperationState.GuardReady, 80));
            Assert.True(worker.TryAdvance(UiOperationState.GuardReady, UiOperationState.Running, 100));

            status = send(play.PollStatus());
            Assert.Equal(UiOperationState.Running, status.State);
            Assert.Equal(100, status.Progress);
            // The poll carries the last sequence seen.
            Assert.Equal(UiErrorCode.None, send(play.PollStatus()).Error);
            // A refused Begin carries no operation and leaves the running one in place.
            status = send(play.BeginPlay("Steve_1", preferences));
            Assert.Equal(UiErrorCode.Busy, status.Error);
            // A refused Begin reports the shared "another session" text, not an operation-specific
            // message.
            Assert.Equal(CoordinatorStatus.AnotherSessionText, status.Message);
            status = send(play.ReturnToGame());
            Assert.Equal(UiErrorCode.None, status.Error);
            Assert.Equal(UiOperationState.Running, status.State);

            UiRequest poll = play.PollStatus();
            // A response belongs to one request: the answer to a second poll cannot be applied to
            // the first.
            Assert.Throws<ProtocolFormatException>(() => play.ApplyResponse(poll, registry.Dispatch(caller, play.PollStatus())));
            // Even with the matching request id, a response for another operation is refused.
            Assert.Throws<ProtocolFormatException>(() => play.ApplyResponse(poll,
                new UiResponse(poll.RequestId, Guid.NewGuid(), UiOperationState.Running, UiErrorCode.None, 100, 9, Guid.Empty)));

            // Cancel retires the operation; the launcher's poll then reads it as no longer running.
            Guid cancelId = Guid.NewGuid();
            UiResponse cancelled = registry.Dispatch(caller, UiRequest.Cancel(cancelId, id));
            Assert.Equal(UiOperationState.Retiring, cancelled.State);
            Assert.Equal(UiErrorCode.Cancelled, cancelled.Error);
            // Retirement completes with the reason it was started for, here Cancelled.
            Assert.Equal(UiErrorCode.Cancelled, await worker.Retirement);
            Assert.False(worker.CanContinue);
            // Polls read Retired only after the worker confirms retirement. Until then the state
            // stays Retiring.
            Assert.True(worker.TryCompleteRetirement());
            Assert.Equal(UiOperationState.Retired, send(play.PollStatus()).State);
            // Repeating Cancel with the same request id replays the current state. Reusing that id
            // for another kind of request is a RequestConflict.
            Assert.Equal(UiOperationState.Retired, registry.Dispatch(caller, UiRequest.Cancel(cancelId, id)).State);
            Assert.Equal(UiErrorCode.RequestConflict, registry.Dispatch(caller, UiRequest.ReadStatus(cancelId, id, 0)).Error);
        }

        [Fact]
        public void ChallengeTokenIsCancelledWhenTheDisplayTimeRunsOut()
        {
            var clock = new Clock();
            Guid operation = Guid.NewGuid(), challenge = Guid.NewGuid();
            // Builds an AwaitingChallenge response showing the given challenge id.
            Func<Guid, UiResponse> showing = shown => new UiResponse(Guid.NewGuid(), operation, UiOperationState.AwaitingChallenge, UiErrorCode.None, 10, 3, shown);
            using (var timer = new ChallengeTimer(clock))
            {
                CancellationToken token = timer.GetChallengeToken(showing(challenge));
                clock.Milliseconds = (long)ChallengeTimer.MaximumDisplayTime.TotalMilliseconds - 1;
                // Another poll showing the same challenge does not restart its display time.
                Assert.Equal(token, timer.GetChallengeToken(showing(challenge)));
                Assert.False(token.IsCancellationRequested);
                clock.Milliseconds++;
                Assert.True(timer.GetChallengeToken(showing(challenge)).IsCancellationRequested);

                // A response that no longer shows the challenge ends it at once.
                CancellationToken next = timer.GetChallengeToken(showing(Guid.NewGuid()));
                Assert.False(next.IsCancellationRequested);
                // A response that shows no challenge gets no token at all.
                Assert.Equal(CancellationToken.None, timer.GetChallengeToken(
                    new UiResponse(Guid.NewGuid(), operation, UiOperationState.ValidatingChallenge, UiErrorCode.None, 10, 5, Guid.Empty)));
                Assert.True(next.IsCancellationRequested);
            }
        }

        [Fact]
        public void CoordinatorStatusReportsTheFactsAndPicksTheLaunchMessage()
        {
            // Stopped, with Win32 exit 1066 and specific exit 7, so the specific code is the one
            // reported.
            CoordinatorStatus stopped = Facts(true, StringTable.yL(), 1066, 7, "crash-1");
            string report = stopped.BuildReport();
            Assert.StartsWith(StringTable.yL() + StringTable.yS() + "1066", report);
            Assert.Contains(StringTable.yT() + "4321", report);
            Assert.EndsWith(StringTable.yU() + "crash-1", report);
            Assert.Equal(StringTable.yL() + StringTable.yt() + "events", Facts(false, StringTable.yL(), 5, 7, StringTable.CachedText69()).BuildReport());

            // The service-specific code replaces the Win32 code only when that code is 1066.
            Assert.Equal(StringTable.yu() + "5", Facts(true, StringTable.yL(), 5, 7, null).ExitCodeText());
            Assert.StartsWith(StringTable.yV(), stopped.ExitCodeText());

            // Each message choice depends on the launch kind, the facts and the flag. When the
            // facts call for nothing specific, the caller's fallback is returned unchanged.
            Assert.Equal(StringTable.yw(), CoordinatorStatus.PickLaunchMessage(StringTable.yW(), stopped, true, "fallback"));
            Assert.Equal(StringTable.yx() + StringTable.yL() + stopped.ExitCodeText() + StringTable.yY() + StringTable.yZ(),
                CoordinatorStatus.PickLaunchMessage(StringTable.aJo(), stopped, false, "fallback"));
            Assert.Equal("fallback", CoordinatorStatus.PickLaunchMessage(StringTable.aJo(), Facts(true, StringTable.yH(), 0, 0, null), false, "fallback"));
            Assert.Equal("fallback", CoordinatorStatus.PickLaunchMessage(StringTable.aJo(), Facts(false, StringTable.yj(), -1, -1, null), false, "fallback"));
        }

        /// <summary>
        /// Sets the facts through the non-public constructor and setters, since CoordinatorStatus
        /// exposes no public way to set them. ProcessId and Events are the same for every case.
        /// </summary>
        private static CoordinatorStatus Facts(bool known, string status, long win32Exit, long specificExit, string crash)
        {
            var facts = (CoordinatorStatus)Activator.CreateInstance(typeof(CoordinatorStatus), true);
            Set(facts, "Known", known);
            Set(facts, "Status", status);
            Set(facts, "Win32Exit", win32Exit);
            Set(facts, "SpecificExit", specificExit);
            Set(facts, "ProcessId", 4321);
            Set(facts, "Events", "events");
            Set(facts, "Crash", crash);
            return facts;
        }

        private static void Set(CoordinatorStatus facts, string name, object value)
        {
            // A renamed property makes GetProperty return null, so these tests fail instead of
            // silently skipping a fact.
            typeof(CoordinatorStatus).GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(facts, value);
        }
    }
}
