/*
 * Holds the throttler's limits, which default to 50 events per minute and a 10 s duplicate window.
 */
using System;

namespace Zenrora.SelfProtection.Common.Throttler
{
    public class EventThrottlerOptions
    {
        public int MaxEventsPerWindow { get; init; } = 50;
        public TimeSpan RateWindow { get; init; } = TimeSpan.FromMinutes(1);
        public TimeSpan DedupWindow { get; init; } = TimeSpan.FromSeconds(10);
        public TimeSpan CleanupInterval { get; init; } = TimeSpan.FromMinutes(5);
        public TimeSpan SummaryInterval { get; init; } = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Derived rather than settable; the 10 s default gives 20 s.
        /// </summary>
        public TimeSpan DedupRetention => DedupWindow * 2;
    }
}
