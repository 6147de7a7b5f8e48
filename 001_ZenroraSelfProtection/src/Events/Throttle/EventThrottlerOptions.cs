namespace Zenrora.SelfProtection.Events.Throttle;

/// <summary> Configuration options for <see cref="EventThrottler"/>. </summary>
public class EventThrottlerOptions
{
    /// <summary>
    /// How long a dedup key is kept in memory = 2× DedupWindow.
    /// Guarantees the full DedupWindow is honored even when a check
    /// happens just before the cleanup sweep.
    /// </summary>
    public TimeSpan DedupRetention => DedupWindow * 2;

    /// <summary> Maximum number of events forwarded per <see cref="RateWindow"/>. </summary>
    public int MaxEventsPerWindow { get; init; } = 50;                          // global rate limit

    /// <summary> Rate window the <see cref="MaxEventsPerWindow"/> cap applies to. </summary>
    public TimeSpan RateWindow { get; init; } = TimeSpan.FromMinutes(1);          // window for the global rate limit

    /// <summary> Window within which a repeat of the same event (same key) is suppressed. </summary>
    public TimeSpan DedupWindow { get; init; } = TimeSpan.FromSeconds(10);        // intra-window duplicate suppression (same exact key)

    /// <summary> Minimum time between sweeps of expired dedup entries. </summary>
    public TimeSpan CleanupInterval { get; init; } = TimeSpan.FromMinutes(5);     // cadence of the cache cleanup sweep

    /// <summary> Minimum time between aggregated drop-summary log lines. </summary>
    public TimeSpan SummaryInterval { get; init; } = TimeSpan.FromSeconds(60);    // cadence of the aggregated drop summary log
}
