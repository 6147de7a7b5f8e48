using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace Zenrora.SelfProtection.Events.Throttle;

/// <summary>
/// Limits the rate of self-protection events forwarded to the server: a global cap
/// per rate window (dropping excess events) and deduplication of repeated events.
/// </summary>
public class EventThrottler
{
    private static readonly NLog.Logger _logger = NLog.LogManager.GetLogger("selfprotection");

    private readonly EventThrottlerOptions _options;
    private readonly TimeProvider _timeProvider;

    private DateTimeOffset _windowStart;
    private int _countInWindow;
    private DateTimeOffset _lastCleanup;
    private DateTimeOffset _lastSummary;
    private int _globalDropCount;
    private int _dedupDropCount;

    private readonly Dictionary<string, DateTimeOffset> _dedupCache = new();
    private readonly object _lock = new();

    /// <summary> Creates a throttler with the given options; <paramref name="timeProvider"/> is mainly for testing. </summary>
    public EventThrottler(EventThrottlerOptions? options = null, TimeProvider? timeProvider = null)
    {
        _options = options ?? new EventThrottlerOptions();
        _timeProvider = timeProvider ?? TimeProvider.System;
        // Validation runs after defaulting, so it also checks the built-in defaults. Invalid
        // options throw from the constructor.
        ValidateOptions(_options);
        var now = _timeProvider.GetUtcNow();
        _windowStart = now;
        _lastCleanup = now;
        _lastSummary = now;
    }

    private static void ValidateOptions(EventThrottlerOptions options)
    {
        if (options.MaxEventsPerWindow < 0)
            throw new ArgumentOutOfRangeException(
                nameof(EventThrottlerOptions.MaxEventsPerWindow),
                options.MaxEventsPerWindow,
                "Must be non-negative.");

        if (options.RateWindow <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(
                nameof(EventThrottlerOptions.RateWindow),
                options.RateWindow,
                "Must be greater than zero.");

        if (options.DedupWindow < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(
                nameof(EventThrottlerOptions.DedupWindow),
                options.DedupWindow,
                "Must be non-negative.");

        if (options.CleanupInterval <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(
                nameof(EventThrottlerOptions.CleanupInterval),
                options.CleanupInterval,
                "Must be greater than zero.");

        if (options.SummaryInterval <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(
                nameof(EventThrottlerOptions.SummaryInterval),
                options.SummaryInterval,
                "Must be greater than zero.");
    }

    /// <summary>
    /// Returns true if the event should be sent; false if it is dropped by the rate limit
    /// or deduplicated as a repeat within the dedup window.
    /// </summary>
    /// <remarks>
    /// Order of checks:
    /// 1. Dedup (checked first so repeats don't consume the rate cap):
    ///    if the same key was sent within DedupWindow, drop.
    ///    Otherwise record the key + time and continue.
    /// 2. Global rate (fixed window, restarted once RateWindow has elapsed):
    ///    if the count in the current window is at the limit, drop
    ///    (note: a dropped send does not consume a rate slot). Otherwise increment and allow.
    /// </remarks>
    public bool ShouldSend(
        Guid correlationId,
        uint eventType,
        string? sourcePath,
        string? targetPath,
        string? callingProcessPath,
        uint operation,
        uint action,
        uint requestedAccess)
    {
        try
        {
            // One lock guards the dedup cache, the rate window and the drop counters, so the
            // checks below are one atomic decision.
            lock (_lock)
            {
                var now = _timeProvider.GetUtcNow();

                // Cleanup and summaries run only from here. With no traffic, nothing is swept or
                // logged.
                CleanupExpiredEntries(now);
                LogSummaryIfDue(now);

                var key = BuildKey(eventType, sourcePath, targetPath, callingProcessPath, operation, action, requestedAccess);
                _logger.Trace($"EventThrottler: [{correlationId}] evaluating event. Key = {key}, eventType = {eventType}, " +
                    $"source = {sourcePath}, target = {targetPath}, caller = {callingProcessPath}, " +
                    $"operation = {operation}, action = {action}, requestedAccess = {requestedAccess}");

                // The comparison is strict, so a repeat exactly DedupWindow later is sent. A zero
                // DedupWindow disables dedup for any non-negative gap.
                if (_dedupCache.TryGetValue(key, out var lastSeen) && now - lastSeen < _options.DedupWindow)
                {
                    _dedupDropCount++;
                    _logger.Trace($"EventThrottler: [{correlationId}] dropping duplicate event within dedup window. Key = {key}");
                    return false;
                }

                // The time is recorded before the rate check, so an event dropped by the cap still
                // suppresses its repeats for DedupWindow.
                _dedupCache[key] = now;

                // The window restarts at the first call after it elapses, not on a fixed grid.
                // Example with defaults: 50 sends by 0:10, a drop at 0:30, and a call at 1:05
                // starts a new window at 1:05.
                if (now - _windowStart >= _options.RateWindow)
                {
                    _logger.Trace($"EventThrottler: [{correlationId}] rate window elapsed, resetting counter. Key = {key}");
                    _windowStart = now;
                    _countInWindow = 0;
                }

                // With MaxEventsPerWindow = 0, every event that survives dedup is dropped.
                if (_countInWindow >= _options.MaxEventsPerWindow)
                {
                    _globalDropCount++;
                    _logger.Trace($"EventThrottler: [{correlationId}] dropping event, rate limit reached " +
                        $"({_options.MaxEventsPerWindow}/window). Key = {key}");
                    return false;
                }

                _countInWindow++;

                return true;
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, $"EventThrottler: [{correlationId}] ShouldSend failed");
            // Any failure drops the event rather than sending it.
            return false;
        }
    }

    private void CleanupExpiredEntries(DateTimeOffset now)
    {
        if (now - _lastCleanup < _options.CleanupInterval)
        {
            return;
        }

        // Entries older than DedupRetention (2 × DedupWindow) are removed only at a sweep. With
        // defaults (10 s window, 5 min sweeps), an entry can stay in memory for about 5 min 20 s.
        var expired = _dedupCache
            .Where(entry => now - entry.Value > _options.DedupRetention)
            .Select(entry => entry.Key)
            .ToList();

        _logger.Trace($"EventThrottler: cleaning up {expired.Count} expired dedup entries");

        foreach (var key in expired)
        {
            _dedupCache.Remove(key);
        }

        _lastCleanup = now;
    }

    /// <summary>Logs an aggregated drop summary at most once per interval (so floods don't spam the log itself).</summary>
    private void LogSummaryIfDue(DateTimeOffset now)
    {
        if (now - _lastSummary < _options.SummaryInterval)
        {
            return;
        }

        // The counters reset at every due interval, but a line is written only if something was
        // dropped.
        if (_globalDropCount + _dedupDropCount > 0)
        {
            _logger.Info($"EventThrottler: dropped {_dedupDropCount} duplicate and {_globalDropCount} rate-limited " +
                $"events since the last summary");
        }

        _globalDropCount = 0;
        _dedupDropCount = 0;
        _lastSummary = now;
    }

    private static string BuildKey(
        uint eventType,
        string? sourcePath,
        string? targetPath,
        string? callingProcessPath,
        uint operation,
        uint action,
        uint requestedAccess)
    {
        // Null paths render as empty, so null and "" give the same key.
        var raw = $"{eventType}|{sourcePath}|{targetPath}|{callingProcessPath}|{operation}|{action}|{requestedAccess}";
        // Hashing gives a fixed 32-character uppercase hex key, whatever the path lengths.
        return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(raw)));
    }
}
