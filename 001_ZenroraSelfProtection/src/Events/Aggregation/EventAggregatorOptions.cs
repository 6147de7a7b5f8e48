namespace Zenrora.SelfProtection.Events.Aggregation;

public class EventAggregatorOptions
{
    /// <summary>
    /// The default is 2 seconds. Every value here must be positive, because the aggregator
    /// constructor rejects zero or negative settings.
    /// </summary>
    private const int DEFAULT_WINDOW_DURATION_SECONDS = 2;
    /// <summary>
    /// At 512 open windows, further unmatched events are reported individually and counted as
    /// bypassed.
    /// </summary>
    private const int DEFAULT_MAX_OPEN_AGGREGATION_WINDOWS = 512;
    private const int DEFAULT_SUMMARY_INTERVAL_SECONDS = 60;

    /// <summary>Lifetime of an aggregation window before its single report per scope.</summary>
    public TimeSpan WindowDuration { get; init; } = TimeSpan.FromSeconds(DEFAULT_WINDOW_DURATION_SECONDS);

    /// <summary>Cap on concurrent open windows; events that would exceed it report individually.</summary>
    public int MaxOpenAggregationWindows { get; init; } = DEFAULT_MAX_OPEN_AGGREGATION_WINDOWS;

    /// <summary>Pace of the "events combined/bypassed" summary log lines.</summary>
    public TimeSpan SummaryInterval { get; init; } = TimeSpan.FromSeconds(DEFAULT_SUMMARY_INTERVAL_SECONDS);
}
