/*
 * Turns failure strings into escalating positions: a null or empty failure resets the count and
 * gives First, the first failure gives Second, and every later failure gives Third.
 */
namespace AntiCheat
{
    internal sealed class AttemptTracker
    {
        private int failureCount;

        internal Position Evaluate(string failure)
        {
            if (string.IsNullOrEmpty(failure))
            {
                this.Reset();
                return Position.First;
            }

            this.failureCount += 1;
            if (this.failureCount < 2)
            {
                return Position.Second;
            }
            return Position.Third;
        }

        internal void Reset()
        {
            this.failureCount = 0;
        }
    }
}
