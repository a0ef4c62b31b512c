/*
 * Validates a nonce by checking a counter difference and two UTC timestamps. It also holds a
 * request's level, key and client id, and escalates a throttle level by counting non-empty values.
 * RequestThrottle's strike count carries over between Check calls until an empty value or Reset
 * clears it.
 */
using System;

namespace App.Security
{
    internal sealed class TimestampedNonce
    {
        /// <summary>
        /// TryValidate compares this bound with the counter difference, not with the gap between
        /// the two DateTime values.
        /// </summary>
        internal const long MaxSkewMilliseconds = 15000L;
        internal string Nonce { get; private set; }
        internal DateTime Issued { get; private set; }
        internal long Counter { get; private set; }

        internal TimestampedNonce(string nonce, DateTime issued, long counter)
        {
            // A null nonce becomes empty, which TryValidate's length check then rejects.
            this.Nonce = nonce ?? string.Empty;
            this.Issued = issued;
            this.Counter = counter;
        }

        /// <summary>
        /// On false, skew stays -1 unless the counter check passed. A counter of 1000 and
        /// currentCounter of 16000 give skew = 15000, still within MaxSkewMilliseconds.
        /// </summary>
        internal bool TryValidate(DateTime presented, long currentCounter, out long skew)
        {
            skew = -1L;
            // A negative stored counter or a current counter below it fails here, before skew is
            // assigned.
            if (this.Counter < 0L || currentCounter < this.Counter)
                return false;
            skew = currentCounter - this.Counter;
            // Both times must be UTC, nonzero and not in the future. Dividing ticks by 10 means
            // Issued and presented must fall in the same microsecond.
            return skew <= MaxSkewMilliseconds
                && this.Issued.Kind == DateTimeKind.Utc && presented.Kind == DateTimeKind.Utc
                && this.Issued.Ticks > 0L && presented.Ticks > 0L
                && this.Issued <= DateTime.UtcNow && presented <= DateTime.UtcNow
                && this.Issued.Ticks / 10L == presented.Ticks / 10L
                && this.Nonce.Length > 0 && this.Nonce.Length <= 32767;
        }
    }

    internal sealed class RequestGate
    {
        internal readonly Level State;
        internal readonly string ClientId;
        internal readonly string Key;
        internal RequestGate(Level state, string key)
        {
            this.State = state;
            // ClientId is empty only for Level.Low; every other level takes the value from LO().
            this.ClientId = state == Level.Low ? string.Empty : App.Strings.StringTable.LO();
            this.Key = key ?? string.Empty;
        }
    }

    internal sealed class ThrottleException : Exception
    {
        internal ThrottleException(string message) : base(message) { }
        internal ThrottleException(string message, Exception inner) : base(message, inner) { }
    }

    internal sealed class RequestThrottle
    {
        /// <summary>
        /// The count persists across Check calls on the same instance.
        /// </summary>
        private int strikes;

        internal Level Check(string value)
        {
            // A null or empty value clears the strikes and reports Low.
            if (string.IsNullOrEmpty(value))
            {
                this.Reset();
                return Level.Low;
            }
            this.strikes++;
            // From zero, the first non-empty value gives 1 strike and Medium, and the second gives
            // 2 and High. Later values stay High.
            return this.strikes >= 2 ? Level.High : Level.Medium;
        }

        internal void Reset() { this.strikes = 0; }
    }
}
