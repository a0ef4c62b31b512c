using System;
using System.Threading;
using GarleRen.Coordinator.Protocol;

namespace Integrity
{
    /// <summary>
    /// Bounds how long one challenge may be shown. The display time starts when a response first
    /// shows the challenge; later responses showing the same challenge get the same token and do
    /// not restart it, and a response that no longer shows it ends it.
    /// </summary>
    internal sealed class ChallengeTimer : IDisposable
    {
        private readonly IMonotonicClock clock;
        private readonly object sync = new object();
        private CancellationTokenSource display;
        private Guid challenge;
        private long deadline;

        internal ChallengeTimer(IMonotonicClock clock = null)
        {
            this.clock = clock ?? new CoordinatorMonotonicClock();
        }

        /// <summary>TurnstileDialog refuses a display time above two minutes.</summary>
        internal static TimeSpan MaximumDisplayTime
        {
            get { return TimeSpan.FromMinutes(2); }
        }

        internal CancellationToken GetChallengeToken(UiResponse response)
        {
            lock (sync)
            {
                if (display != null && response.ChallengeId == challenge)
                {
                    // The timer may wake late; the clock keeps the deadline hard, as the service's does.
                    if (clock.Milliseconds >= deadline) display.Cancel();
                    return display.Token;
                }
                End();
                if (response.State != UiOperationState.AwaitingChallenge) return CancellationToken.None;
                challenge = response.ChallengeId;
                deadline = clock.Milliseconds + (long)MaximumDisplayTime.TotalMilliseconds;
                display = new CancellationTokenSource(MaximumDisplayTime);
                return display.Token;
            }
        }

        // The source is cancelled, not disposed, so a token already handed out stays usable.
        private void End()
        {
            if (display != null) display.Cancel();
            display = null;
            challenge = Guid.Empty;
        }

        public void Dispose()
        {
            lock (sync) End();
        }
    }
}
