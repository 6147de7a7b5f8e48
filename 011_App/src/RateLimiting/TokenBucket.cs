using System;
using Timing;

namespace RateLimiting
{
    /// <summary>
    /// Bounds SDPv2 connection requests: a fixed allowance of slots, refilled
    /// one slot per refill interval.
    /// </summary>
    public sealed class TokenBucket
    {
        private readonly int allowance;
        private readonly TimeSpan refillInterval;
        private readonly TimeProvider time;
        private readonly long recoveryInterval;
        private readonly object sync = new();

        private int slots;
        private long windowStartTimestamp;

        public static readonly TimeSpan DefaultRefillInterval = TimeSpan.FromMinutes(5);

        public TokenBucket(
            int allowance = 3,
            TimeSpan? refillInterval = null,
            TimeProvider timeProvider = null)
        {
            if (allowance <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(allowance), allowance, "Must be positive.");
            }

            this.refillInterval = refillInterval ?? DefaultRefillInterval;
            if (this.refillInterval <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(refillInterval), this.refillInterval,
                    "Must be positive.");
            }

            this.allowance = allowance;
            time = timeProvider ?? TickTimeProvider.Instance;
            // The refill interval in timestamp units, rounded up. For example, 5 min at 10,000,000
            // per second is 3,000,000,000.
            recoveryInterval = (long)Math.Ceiling(
                this.refillInterval.Ticks * (decimal)time.TimestampFrequency / TimeSpan.TicksPerSecond);
            slots = allowance;
            windowStartTimestamp = time.GetTimestamp();
        }

        /// <summary>
        /// Consumes one slot if the allowance permits; <c>false</c> requires
        /// the caller to wait for <see cref="TimeUntilAllowance"/>.
        /// </summary>
        public bool TryTake()
        {
            lock (sync)
            {
                RefillIfDue();
                if (slots <= 0)
                {
                    return false;
                }

                // The window starts at the first take from a full allowance, so idle time while
                // full does not count toward refills.
                if (slots == allowance)
                {
                    windowStartTimestamp = time.GetTimestamp();
                }

                slots--;
                return true;
            }
        }

        internal TimeSpan GetRefillInterval()
        {
            return refillInterval;
        }

        internal void Refill()
        {
            lock (sync)
            {
                slots = allowance;
                windowStartTimestamp = time.GetTimestamp();
            }
        }

        /// <summary>
        /// Returns a slot taken by <see cref="TryTake"/>. The slot count never
        /// exceeds the allowance.
        /// </summary>
        public void ReturnToken()
        {
            lock (sync)
            {
                // The cap keeps a duplicate or late return, such as one after a Refill, from
                // raising slots above the allowance.
                if (slots < allowance)
                {
                    slots++;
                }
            }
        }

        public TimeSpan TimeUntilAllowance()
        {
            lock (sync)
            {
                var elapsed = ElapsedSinceWindowStart();
                // Counts the slots that RefillIfDue would add, so this reports zero exactly when
                // TryTake would succeed.
                if (slots + elapsed.Ticks / refillInterval.Ticks > 0)
                {
                    return TimeSpan.Zero;
                }

                // Time left in the current interval. For example, with a 5 min interval and 7 min
                // elapsed, this is 3 min.
                return refillInterval - TimeSpan.FromTicks(elapsed.Ticks % refillInterval.Ticks);
            }
        }

        private TimeSpan ElapsedSinceWindowStart()
        {
            var elapsed = time.GetElapsedTime(windowStartTimestamp);
            // A negative elapsed time, from a clock that runs backwards, is treated as zero so
            // slots are never taken away.
            return elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed;
        }

        /// <summary>
        /// Adds one slot per whole refill interval elapsed since the window start.
        /// </summary>
        private void RefillIfDue()
        {
            var elapsed = ElapsedSinceWindowStart();
            // Only whole intervals count. For example, 11 min elapsed with a 5 min interval gives
            // 2.
            var recoveryIntervals = elapsed.Ticks / refillInterval.Ticks;
            if (recoveryIntervals <= 0)
            {
                return;
            }

            slots = (int)Math.Min(allowance, slots + recoveryIntervals);
            if (slots >= allowance)
            {
                // Capped: the next costed request starts a fresh window.
                windowStartTimestamp = time.GetTimestamp();
                return;
            }

            // Advance only by the whole intervals consumed, preserving fractional
            // progress toward the next slot.
            windowStartTimestamp += recoveryIntervals * recoveryInterval;
        }
    }
}
