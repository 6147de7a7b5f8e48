/*
 * Decides whether an event, identified by a source path, a target path and two numeric codes,
 * should be passed on. ShouldSend does all of its work under one lock. It reads the clock once and
 * runs periodic cache cleanup and drop-count summaries. It then applies per-key duplicate
 * suppression, followed by a fixed-window rate limit shared by all keys. Limits come from
 * EventThrottlerOptions and are checked once at construction, and any exception in ShouldSend
 * makes it return false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using NLog;

namespace Zenrora.SelfProtection.Common.Throttler
{
    public class EventThrottler
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Maps each hashed event key to the time it was last recorded; entries leave only through
        /// CleanupExpiredEntries.
        /// </summary>
        private readonly Dictionary<string, DateTimeOffset> _dedupCache = new();
        private readonly EventThrottlerOptions _options;
        private readonly TimeProvider _timeProvider;
        private readonly object _lock = new();
        /// <summary>
        /// Start of the current rate window; it moves to the time of the call that finds it
        /// elapsed, so windows are not aligned to clock boundaries.
        /// </summary>
        private DateTimeOffset _windowStart;
        private int _countInWindow;
        private DateTimeOffset _lastCleanup;
        private DateTimeOffset _lastSummary;
        /// <summary>
        /// Drop counts since the last summary, cleared by LogSummaryIfDue.
        /// </summary>
        private int _globalDropCount;
        private int _dedupDropCount;

        public EventThrottler(EventThrottlerOptions options = null, TimeProvider timeProvider = null)
        {
            _options = options ?? new EventThrottlerOptions();
            _timeProvider = timeProvider ?? TimeProvider.System;
            ValidateOptions(_options);

            // All timers start at construction, so the first cleanup and the first summary happen
            // one full interval later.
            DateTimeOffset now = _timeProvider.GetUtcNow();
            _windowStart = now;
            _lastCleanup = now;
            _lastSummary = now;
        }

        private static void ValidateOptions(EventThrottlerOptions options)
        {
            // Zero is accepted and makes every non-duplicate event rate-limited.
            if (options.MaxEventsPerWindow < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(options.MaxEventsPerWindow),
                    options.MaxEventsPerWindow,
                    "Must be non-negative.");
            }

            if (options.RateWindow <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(options.RateWindow),
                    options.RateWindow,
                    "Must be greater than zero.");
            }

            // Zero is accepted; with a zero window the dedup check cannot drop an event unless the
            // clock steps backwards.
            if (options.DedupWindow < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(options.DedupWindow),
                    options.DedupWindow,
                    "Must be non-negative.");
            }

            if (options.CleanupInterval <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(options.CleanupInterval),
                    options.CleanupInterval,
                    "Must be greater than zero.");
            }

            if (options.SummaryInterval <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(options.SummaryInterval),
                    options.SummaryInterval,
                    "Must be greater than zero.");
            }
        }

        public bool ShouldSend(string sourcePath, string targetPath, uint operation, uint action)
        {
            try
            {
                lock (_lock)
                {
                    DateTimeOffset now = _timeProvider.GetUtcNow();

                    // Housekeeping runs before the checks so that all of them use the same now;
                    // each step acts only once its interval has passed.
                    CleanupExpiredEntries(now);
                    LogSummaryIfDue(now);

                    string key = BuildKey(sourcePath, targetPath, operation, action);

                    // With a 10 s DedupWindow, a key accepted at t=0 is dropped at t=5 without
                    // refreshing lastSeen, and it passes at t=10 because 10 s is not less than 10
                    // s.
                    if (_dedupCache.TryGetValue(key, out DateTimeOffset lastSeen)
                        && now - lastSeen < _options.DedupWindow)
                    {
                        _dedupDropCount++;
                        _logger.Trace(
                            $"EventThrottler: dropping duplicate event within dedup window. Key = {key}, " +
                            $"source = {sourcePath}, target = {targetPath}, operation = {operation}, action = {action}");
                        return false;
                    }

                    // The key is recorded before the rate check, so an event that is then
                    // rate-limited still blocks repeats of its key for DedupWindow.
                    _dedupCache[key] = now;

                    if (now - _windowStart >= _options.RateWindow)
                    {
                        _logger.Trace(
                            $"EventThrottler: rate window elapsed, resetting counter. Key = {key}, " +
                            $"source = {sourcePath}, target = {targetPath}, operation = {operation}, action = {action}");
                        _windowStart = now;
                        _countInWindow = 0;
                    }

                    // With the defaults, the first 50 events in a window pass and the 51st is
                    // dropped until a call arrives 1 min after _windowStart.
                    if (_countInWindow >= _options.MaxEventsPerWindow)
                    {
                        _globalDropCount++;
                        _logger.Trace(
                            $"EventThrottler: dropping event, rate limit reached ({_options.MaxEventsPerWindow}/window). " +
                            $"Key = {key}, source = {sourcePath}, target = {targetPath}, operation = {operation}, action = {action}");
                        return false;
                    }

                    _countInWindow++;
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "EventThrottler: ShouldSend failed");
                return false;
            }
        }

        private void CleanupExpiredEntries(DateTimeOffset now)
        {
            if (now - _lastCleanup < _options.CleanupInterval)
            {
                return;
            }

            // Keys are collected into a list first because the dictionary cannot be changed while
            // it is being enumerated. Entries older than DedupWindow but within DedupRetention
            // stay in the cache but no longer suppress anything.
            List<string> expiredKeys = _dedupCache
                .Where(entry => now - entry.Value > _options.DedupRetention)
                .Select(entry => entry.Key)
                .ToList();

            _logger.Trace($"EventThrottler: cleaning up {expiredKeys.Count} expired dedup entries");
            foreach (string expiredKey in expiredKeys)
            {
                _dedupCache.Remove(expiredKey);
            }

            _lastCleanup = now;
        }

        private void LogSummaryIfDue(DateTimeOffset now)
        {
            if (now - _lastSummary < _options.SummaryInterval)
            {
                return;
            }

            if (_globalDropCount + _dedupDropCount > 0)
            {
                _logger.Info(
                    $"EventThrottler: dropped {_dedupDropCount} duplicate and {_globalDropCount} rate-limited " +
                    $"events since the last summary");
            }

            // The counters reset even when no summary was written, so each summary covers one
            // interval.
            _globalDropCount = 0;
            _dedupDropCount = 0;
            _lastSummary = now;
        }

        private static string BuildKey(string sourcePath, string targetPath, uint operation, uint action)
        {
            // Joining the four parts and hashing them with MD5 gives a fixed 32-character hex key
            // regardless of path length.
            string raw = $"{sourcePath}|{targetPath}|{operation}|{action}";
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(raw)));
        }
    }
}
