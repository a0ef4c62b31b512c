using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using GarleRen.Coordinator.Protocol;
using Xunit;

namespace AllaRo.Tests
{
    public class CoordinatorProtocolTests
    {
        private const string User = "S-1-5-21-1-2-3-1001", Logon = "S-1-5-5-0-4242";

        [Fact]
        public void RequestAndResponseRoundTripThroughTheWireCodec()
        {
            Guid requestId = Guid.NewGuid(), operation = Guid.NewGuid(), challenge = Guid.NewGuid();
            UiRequest request = CoordinatorWireCodec.DecodeRequest(CoordinatorWireCodec.EncodeRequest(
                UiRequest.BeginPlay(requestId, "Steve_1", new PlayPreferences(2048, 1280, 720, true))));
            Assert.Equal(UiCommand.BeginPlay, request.Command);
            Assert.Equal(requestId, request.RequestId);
            Assert.Equal("Steve_1", request.Username);
            Assert.Equal(2048, request.Preferences.MemoryMiB);
            Assert.True(request.Preferences.Fullscreen);

            byte[] frame = CoordinatorWireCodec.EncodeResponse(new UiResponse(requestId, operation, UiOperationState.AwaitingChallenge, UiErrorCode.None, 40, 3, challenge));
            Assert.Equal(frame.Length, CoordinatorWireCodec.GetFrameLength(new[] { frame[0], frame[1], frame[2], frame[3] }));
            UiResponse response = CoordinatorWireCodec.DecodeResponse(frame);
            Assert.Equal(operation, response.OperationId);
            Assert.Equal(UiOperationState.AwaitingChallenge, response.State);
            Assert.Equal(3, response.EventSequence);
            Assert.Equal(challenge, response.ChallengeId);

            // A response whose challenge id is cleared is inconsistent for AwaitingChallenge.
            Array.Clear(frame, frame.Length - 16, 16);
            Assert.Throws<ProtocolFormatException>(() => CoordinatorWireCodec.DecodeResponse(frame));
        }

        [Fact]
        public async Task SessionFlowRunsFromBeginPlayToRetirement()
        {
            Guid generation = Guid.NewGuid();
            var registry = new CoordinatorSessionRegistry(generation);
            var caller = new UiConnectionIdentity(User, Logon, 1, Guid.NewGuid(), generation);
            Assert.True(registry.TryRegisterConnection(caller));

            UiResponse begun = registry.Dispatch(caller, UiRequest.BeginPlay(Guid.NewGuid(), "Steve", new PlayPreferences(1024, 800, 600, false)));
            Assert.Equal(UiOperationState.Created, begun.State);
            Guid id = begun.OperationId;
            CoordinatorOperation worker = registry.GetWorkerOperation(caller, id);
            string username; PlayPreferences preferences;
            Assert.True(worker.TryTakePlayRequest(out username, out preferences));
            Assert.Equal("Steve", username);
            Assert.True(worker.TryAdvance(UiOperationState.Created, UiOperationState.Precheck, 10));
            Guid challenge = Guid.NewGuid();
            Assert.True(worker.TryIssueChallenge(challenge, TimeSpan.FromMinutes(1)));

            UiResponse status = registry.Dispatch(caller, UiRequest.ReadStatus(Guid.NewGuid(), id, 0));
            Assert.Equal(UiOperationState.AwaitingChallenge, status.State);
            Assert.Equal(challenge, status.ChallengeId);
            Assert.Equal(UiErrorCode.SequenceAhead, registry.Dispatch(caller, UiRequest.ReadStatus(Guid.NewGuid(), id, status.EventSequence + 1)).Error);
            Assert.Equal(UiErrorCode.ChallengeMismatch, registry.Dispatch(caller, UiRequest.SubmitChallenge(Guid.NewGuid(), id, Guid.NewGuid(), "abc")).Error);
            Assert.Equal(UiOperationState.ValidatingChallenge, registry.Dispatch(caller, UiRequest.SubmitChallenge(Guid.NewGuid(), id, challenge, "abc")).State);
            Guid taken; string answer;
            Assert.True(worker.TryTakeChallengeResponse(out taken, out answer));
            Assert.Equal("abc", answer);
            Assert.True(worker.TryAcceptChallenge(taken, 50));
            Assert.Equal(UiOperationState.Preparing, registry.Dispatch(caller, UiRequest.ReadStatus(Guid.NewGuid(), id, 0)).State);

            // A second Begin is busy while the operation runs; Cancel retires it.
            Assert.Equal(UiErrorCode.Busy, registry.Dispatch(caller, UiRequest.BeginPlay(Guid.NewGuid(), "Steve", preferences)).Error);
            Guid cancelId = Guid.NewGuid();
            UiResponse cancelled = registry.Dispatch(caller, UiRequest.Cancel(cancelId, id));
            Assert.Equal(UiOperationState.Retiring, cancelled.State);
            Assert.Equal(UiErrorCode.Cancelled, cancelled.Error);
            Assert.Equal(UiErrorCode.Cancelled, await worker.Retirement);
            Assert.False(worker.CanContinue);
            Assert.True(worker.TryCompleteRetirement());
            Assert.Equal(UiOperationState.Retired, registry.Dispatch(caller, UiRequest.Cancel(cancelId, id)).State);
            Assert.Equal(UiErrorCode.RequestConflict, registry.Dispatch(caller, UiRequest.ReadStatus(cancelId, id, 0)).Error);
        }

        [Fact]
        public void CatalogueWithABadSignatureIsRefused()
        {
            var catalogue = new byte[1024];
            new Random(7).NextBytes(catalogue);
            Assert.Throws<CryptographicException>(() => VerifiedGenerationCatalog.Verify(catalogue));
        }

        [Fact]
        public void SameLogonNeedsUserLogonSessionAndGeneration()
        {
            Guid generation = Guid.NewGuid();
            var first = new UiConnectionIdentity(User, Logon, 1, Guid.NewGuid(), generation);
            Assert.True(first.SameLogon(new UiConnectionIdentity(User, Logon, 1, Guid.NewGuid(), generation)));
            Assert.False(first.SameConnection(new UiConnectionIdentity(User, Logon, 1, Guid.NewGuid(), generation)));
            Assert.False(first.SameLogon(new UiConnectionIdentity(User, "S-1-5-5-0-4243", 1, Guid.NewGuid(), generation)));
            Assert.False(first.SameLogon(new UiConnectionIdentity(User, Logon, 2, Guid.NewGuid(), generation)));
            Assert.False(first.SameLogon(new UiConnectionIdentity(User, Logon, 1, first.ConnectionId, Guid.NewGuid())));
            // Only an OS logon SID (S-1-5-5-X-Y) is accepted as the logon part.
            Assert.Throws<ArgumentException>(() => new UiConnectionIdentity(User, User, 1, Guid.NewGuid(), generation));
        }
    }
}
