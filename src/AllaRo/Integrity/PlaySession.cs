using System;
using System.Threading;
using App.Strings;
using GarleRen.Coordinator.Protocol;

namespace Integrity
{
    /// <summary>
    /// The launcher's side of one play operation. Requests and responses pass one at a time
    /// (LocalUiSession holds its serial lock around both), so no lock is taken here.
    /// </summary>
    internal sealed class PlaySession
    {
        private Guid operationId;
        private long lastEventSequence;

        // Every request gets a fresh id: the service refuses a reused id with other fields as a
        // conflict and never runs a replayed ReturnToGame.
        internal UiRequest BeginPlay(string username, PlayPreferences preferences)
        {
            return UiRequest.BeginPlay(Guid.NewGuid(), username, preferences);
        }

        internal UiRequest SubmitChallenge(Guid challenge, string response)
        {
            return UiRequest.SubmitChallenge(Guid.NewGuid(), operationId, challenge, response);
        }

        internal UiRequest PollStatus()
        {
            return UiRequest.ReadStatus(Guid.NewGuid(), operationId, lastEventSequence);
        }

        internal UiRequest RequestCancel()
        {
            return UiRequest.Cancel(Guid.NewGuid(), operationId);
        }

        internal UiRequest ReturnToGame()
        {
            return UiRequest.ReturnToGame(Guid.NewGuid(), operationId);
        }

        /// <summary>
        /// The response must answer this very request and, except for BeginPlay, this operation
        /// (a refusal carries no operation). Only a response that carries the operation's
        /// snapshot moves the operation id and the last event sequence.
        /// </summary>
        internal OperationStatus ApplyResponse(UiRequest request, UiResponse response)
        {
            if (response.RequestId != request.RequestId ||
                (request.Command != UiCommand.BeginPlay && response.OperationId != request.OperationId && response.OperationId != Guid.Empty))
                throw new ProtocolFormatException();
            if (response.State != UiOperationState.None)
            {
                operationId = response.OperationId;
                lastEventSequence = response.EventSequence;
            }
            return new OperationStatus(response);
        }
    }

    internal sealed class OperationStatus
    {
        internal UiErrorCode Error { get; private set; }
        internal string Message { get; private set; }
        internal UiOperationState State { get; private set; }
        internal byte Progress { get; private set; }
        internal Guid ChallengeId { get; private set; }
        /// <summary>Cancelled when the challenge's display time runs out (ChallengeTimer).</summary>
        internal CancellationToken ChallengeCancellation { get; set; }

        internal OperationStatus(UiResponse response)
        {
            Error = response.Error;
            Message = GetErrorText(response.Error);
            State = response.State;
            Progress = response.ProgressPercent;
            ChallengeId = response.ChallengeId;
        }

        internal static string GetErrorText(UiErrorCode code)
        {
            switch (code)
            {
                case UiErrorCode.None: return string.Empty;
                case UiErrorCode.Busy: return CoordinatorStatus.AnotherSessionText;
                case UiErrorCode.Cancelled: return StringTable.UiErrorCancelled();
                case UiErrorCode.Unauthorized: return StringTable.UiErrorAccessDenied();
                case UiErrorCode.ChallengeMismatch:
                case UiErrorCode.ChallengeExpired: return StringTable.UiErrorChallenge();
                case UiErrorCode.PrecheckFailed:
                case UiErrorCode.AdmissionFailed:
                case UiErrorCode.PreparationFailed:
                case UiErrorCode.GuardFailed: return StringTable.UiErrorLaunchRefused();
                case UiErrorCode.CoordinatorUnavailable:
                case UiErrorCode.ConnectionClosed:
                case UiErrorCode.PeerLost:
                case UiErrorCode.LeaseExpired:
                case UiErrorCode.ServiceStopping: return StringTable.UiErrorCoordinatorUnavailable();
                default: return StringTable.UiErrorInternal();
            }
        }
    }

    internal sealed class LaunchException : Exception
    {
        internal UiErrorCode Code { get; private set; }

        internal LaunchException(UiErrorCode code) : this(code, OperationStatus.GetErrorText(code))
        {
        }

        internal LaunchException(UiErrorCode code, string message) : base(message)
        {
            Code = code;
        }
    }
}
