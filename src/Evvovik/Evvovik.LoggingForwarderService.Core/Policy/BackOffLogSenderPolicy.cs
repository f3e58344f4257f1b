/*
 * Computes the wait before the next try from one counter of consecutive errors. RecordError raises
 * the counter and returns the doubled wait, and Reset sets it back to zero. Both go through
 * Interlocked, so concurrent calls each count once.
 */
using System;
using System.Threading;

namespace Evvovik.LoggingForwarderService.Policy
{
    /// <summary>
    /// Waits twice as long after each further consecutive error, from the initial wait up to the maximal wait.
    /// </summary>
    public class BackOffLogSenderPolicy : ILogSenderPolicy
    {
        private readonly TimeSpan _initialWait;
        private readonly TimeSpan _maxWait;
        private int _consecutiveErrors;

        public BackOffLogSenderPolicy(TimeSpan initialWait, TimeSpan maxWait)
        {
            if (initialWait <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(initialWait), "Initial wait must be positive.");
            }

            if (maxWait < initialWait)
            {
                throw new ArgumentOutOfRangeException(nameof(maxWait), "Maximal wait cannot be less than the initial wait.");
            }

            _initialWait = initialWait;
            _maxWait = maxWait;
        }

        public TimeSpan RecordError()
        {
            var errors = Interlocked.Increment(ref _consecutiveErrors);
            // With a 1 s initial wait and a 5 min maximum, error 1 gives 1 s, error 3 gives 4 s
            // and error 9 gives 256 s. Error 10 computes 512 s, which is capped at 300 s. Working
            // in double means large counts never overflow a long, since the cast happens only
            // below the cap.
            var wait = _initialWait.Ticks * Math.Pow(2, errors - 1);

            return wait >= _maxWait.Ticks ? _maxWait : TimeSpan.FromTicks((long)wait);
        }

        public void Reset()
        {
            Interlocked.Exchange(ref _consecutiveErrors, 0);
        }
    }
}
