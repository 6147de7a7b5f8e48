/*
 * Groups protection events that share a scope key (event type, action, operation, source process
 * and calling process path) into timed windows, and reports one event per window through
 * WindowClosed. Add joins an event to an open window with the same exact key or, for filesystem
 * events, to one whose report path contains it; otherwise it opens a new window, or reports the
 * event at once when the cap is reached or the aggregator is disposed. Combining ORs the
 * requested-access masks and widens the report path to a common directory. On emission, these
 * values are written back into the window's first event. A single timer closes expired windows: it
 * is armed when the first window opens and re-armed to the earliest remaining deadline by
 * FlushExpired, while Flush and Dispose drain every window. All window state is guarded by one
 * lock, and handlers run only after that lock is released.
 */
using Cphsmon.Api.Model;

using NLog;

namespace Zenrora.SelfProtection.Events.Aggregation;

/// <summary>
/// Coalesces a stream of identical protection events into one report per scope:
/// the first event of a window defines the reported event, while the requested masks of the
/// group accumulate and the reported path may widen. A window is reported once its
/// <see cref="EventAggregatorOptions.WindowDuration"/> has elapsed.
/// </summary>
public class EventAggregator : IDisposable
{
    private static readonly Logger _logger = LogManager.GetLogger("selfprotection");

    private readonly EventAggregatorOptions _options;
    private readonly TimeProvider _timeProvider;
    private readonly ITimer _flushTimer;
    private readonly object _lock = new();
    /// <summary>
    /// Open windows keyed by BuildKey; a window leaves this map under the lock before it is
    /// emitted, so an emitted window can no longer absorb events.
    /// </summary>
    private readonly Dictionary<string, Window> _windows = new();
    private DateTimeOffset _lastSummary;
    /// <summary>
    /// Counts since the last summary log, cleared together with _lastSummary by LogSummaryIfDue.
    /// </summary>
    private int _combinedCount;
    private int _bypassCount;
    /// <summary>
    /// True while the timer is armed for open windows; it lets Add skip re-arming the timer for
    /// every new window.
    /// </summary>
    private bool _flushScheduled;
    private bool _disposed;

    public EventAggregator(EventAggregatorOptions? options = null, TimeProvider? timeProvider = null)
    {
        _options = options ?? new EventAggregatorOptions();
        _timeProvider = timeProvider ?? TimeProvider.System;
        ValidateOptions(_options);
        _lastSummary = _timeProvider.GetUtcNow();
        // The timer starts disarmed and fires only after EnsureFlushScheduled or RescheduleFlush
        // gives it a due time; clock reads and the timer use one TimeProvider, so a substitute
        // provider drives both deadlines and firing.
        _flushTimer = _timeProvider.CreateTimer(OnFlushTimer, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    private static void ValidateOptions(EventAggregatorOptions options)
    {
        if (options.WindowDuration <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(options.WindowDuration), options.WindowDuration,
                "Must be greater than zero.");
        }

        if (options.MaxOpenAggregationWindows <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options.MaxOpenAggregationWindows), options.MaxOpenAggregationWindows,
                "Must be greater than zero.");
        }

        if (options.SummaryInterval <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(options.SummaryInterval), options.SummaryInterval,
                "Must be greater than zero.");
        }
    }

    /// <summary>Raised synchronously once per window (or bypassed event) with the pending event to report.</summary>
    public event Action<PendingProtectionEvent>? WindowClosed;

    /// <summary>
    /// Offers an event: if it falls inside an open window it is absorbed (combined mask widened);
    /// otherwise it opens a new window, or is reported at once when no window can be opened.
    /// </summary>
    public void Add(PendingProtectionEvent pending)
    {
        // Both results are set under the lock but raised after it, so WindowClosed handlers never
        // run while the lock is held.
        PendingProtectionEvent? toReport = null;
        Window? rotated = null;
        lock (_lock)
        {
            var now = _timeProvider.GetUtcNow();
            // The summary check runs only from Add, so summaries appear only while events keep
            // arriving.
            LogSummaryIfDue(now);

            var scopeKey = BuildScopeKey(pending);
            var exactKey = BuildKey(pending, scopeKey);
            var combined = false;

            // Exact window: an identical event inside the open window combines into it.
            if (_windows.TryGetValue(exactKey, out var window))
            {
                // A window past its deadline whose timer has not yet run must not absorb the
                // event; otherwise it would report activity beyond WindowDuration.
                if (now < window.Deadline)
                {
                    Combine(window, pending);
                    combined = true;
                }
                else
                {
                    // The window expired before its timer fired: report it and start over.
                    rotated = window;
                    // Removing the expired window frees its key so this event can open a fresh
                    // window below; the old window is emitted after the lock is released.
                    _windows.Remove(exactKey);
                }
            }

            // Containing window: a filesystem event under the reported path of an open window
            // with the same scope combines into it.
            if (!combined)
            {
                var containing = FindContainingWindow(pending, scopeKey, now);
                if (containing is not null)
                {
                    Combine(containing, pending);
                    combined = true;
                }
            }

            if (!combined)
            {
                // Once disposed, or with MaxOpenAggregationWindows windows already open (512 by
                // default), the event is reported on its own instead of opening a window.
                if (_disposed || _windows.Count >= _options.MaxOpenAggregationWindows)
                {
                    _bypassCount++;
                    toReport = pending;
                }
                else
                {
                    // The deadline is fixed here and Combine never extends it, so a window closes
                    // WindowDuration after its first event however many events it absorbs.
                    var fresh = new Window
                    {
                        First = pending,
                        ScopeKey = scopeKey,
                        ReportPath = pending.TargetPath,
                        CombinedRequestedAccess = pending.Event.RequestedAccess,
                        EventCount = 1,
                        Deadline = now + _options.WindowDuration
                    };
                    _windows[exactKey] = fresh;
                    EnsureFlushScheduled();
                }
            }
        }

        // The expired window goes out before any bypassed event, since its events arrived earlier.
        if (rotated is not null)
        {
            EmitWindow(rotated);
        }

        if (toReport is not null)
        {
            RaiseWindowClosed(toReport);
        }
    }

    /// <summary>Closes and reports every window whose deadline passed, then re-arms the flush timer.</summary>
    public void FlushExpired()
    {
        List<Window> due;
        lock (_lock)
        {
            var now = _timeProvider.GetUtcNow();
            // Due windows are taken out under the lock and emitted only after it is released.
            due = CollectDueWindows(now);
            RescheduleFlush(now);
        }

        EmitWindows(due);
    }

    /// <summary>Drains every open window immediately (service stop).</summary>
    public void Flush()
    {
        List<Window> all;
        lock (_lock)
        {
            // Snapshot and clear happen together, so later events open new windows instead of
            // joining drained ones; a later timer firing finds nothing due and leaves the timer
            // disarmed.
            all = _windows.Values.ToList();
            _windows.Clear();
            _flushScheduled = false;
        }

        EmitWindows(all);
    }

    public void Dispose()
    {
        lock (_lock)
        {
            // Repeated calls return here, so the timer is disposed and the windows drained only
            // once.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // After this point the timer cannot fire; Flush below emits whatever is open, and any
            // later uncombined event is reported at once because _disposed blocks new windows.
            _flushTimer.Dispose();
        }

        Flush();
    }

    private void OnFlushTimer(object? state)
    {
        try
        {
            FlushExpired();
        }
        catch (Exception ex)
        {
            // The exception is logged instead of rethrown, because an exception escaping a timer
            // callback would be unhandled.
            _logger.Error(ex, "EventAggregator: flush timer failed");
        }
    }

    private void EnsureFlushScheduled()
    {
        if (_flushScheduled)
        {
            return;
        }

        // A one-shot due time of WindowDuration matches the deadline of the window just opened;
        // windows opened while the timer is armed have later deadlines, and RescheduleFlush picks
        // them up after it fires.
        _flushTimer.Change(_options.WindowDuration, Timeout.InfiniteTimeSpan);
        _flushScheduled = true;
    }

    private List<Window> CollectDueWindows(DateTimeOffset now)
    {
        // Keys are copied first because a Dictionary cannot be changed while it is enumerated; a
        // deadline equal to now counts as due, matching the now < Deadline test in Add.
        var keys = _windows.Where(entry => now >= entry.Value.Deadline)
            .Select(entry => entry.Key)
            .ToList();
        var due = new List<Window>(keys.Count);
        foreach (var key in keys)
        {
            due.Add(_windows[key]);
            _windows.Remove(key);
        }

        return due;
    }

    private void RescheduleFlush(DateTimeOffset now)
    {
        if (_disposed || _windows.Count == 0)
        {
            _flushScheduled = false;
            return;
        }

        // Example: with remaining deadlines at 10.8 s and 11.3 s and now at 10.5 s, the timer is
        // re-armed for 0.3 s; a negative gap is clamped so the timer fires at once.
        var next = _windows.Values.Min(window => window.Deadline) - now;
        _flushTimer.Change(next > TimeSpan.Zero ? next : TimeSpan.Zero, Timeout.InfiniteTimeSpan);
        _flushScheduled = true;
    }

    private void EmitWindows(List<Window> windows)
    {
        foreach (var window in windows)
        {
            EmitWindow(window);
        }
    }

    /// <summary>
    /// Returns the parent directory, the path itself when there is none (a root or bare name), or
    /// an empty string for null; for example, C:\p\a.txt gives C:\p, and C:\ gives C:\.
    /// </summary>
    private static string ContainingDirectory(string? targetPath)
    {
        var parent = Path.GetDirectoryName(targetPath);
        return string.IsNullOrEmpty(parent) ? targetPath ?? string.Empty : parent;
    }

    /// <summary>
    /// Strict, case-insensitive containment at a backslash boundary: C:\p\a.txt is under C:\p, but
    /// C:\pq\a.txt and C:\p itself are not; null or empty input yields false.
    /// </summary>
    private static bool IsUnder(string? path, string directory)
    {
        return !string.IsNullOrEmpty(path) && !string.IsNullOrEmpty(directory) &&
            path.StartsWith(directory.TrimEnd('\\') + '\\', StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns current when candidate equals it or lies under it, returns candidate when it
    /// contains current, and otherwise walks up to a directory both share.
    /// </summary>
    private static string WidenScope(string current, string candidate)
    {
        if (string.Equals(current, candidate, StringComparison.OrdinalIgnoreCase) ||
            IsUnder(candidate, current))
        {
            return current;
        }

        if (IsUnder(current, candidate))
        {
            return candidate;
        }

        var left = ContainingDirectory(current);
        var right = ContainingDirectory(candidate);
        // Each step moves the longer of the two strings up one level (a tie moves left) until they
        // match; C:\p\x\a.txt and C:\p\y\b.txt start at C:\p\x and C:\p\y and meet at C:\p.
        while (!string.Equals(left, right, StringComparison.OrdinalIgnoreCase))
        {
            var deeper = left.Length >= right.Length ? left : right;
            var parent = ContainingDirectory(deeper);
            // A side that cannot climb further means no shared directory was found, as with paths
            // on different drives; the scope then falls back to current's own directory.
            if (string.Equals(parent, deeper, StringComparison.OrdinalIgnoreCase))
            {
                return ContainingDirectory(current);
            }

            if (ReferenceEquals(deeper, left))
            {
                left = parent;
            }
            else
            {
                right = parent;
            }
        }

        return left;
    }

    /// <summary>
    /// Only windows with an equal scope key and an unexpired deadline qualify; the first match in
    /// dictionary enumeration order is returned.
    /// </summary>
    private Window? FindContainingWindow(PendingProtectionEvent pending, string scopeKey, DateTimeOffset now)
    {
        if (pending.Event is not FsProtectionEvent)
        {
            // Containment is meaningful only for filesystem paths.
            return null;
        }

        foreach (var window in _windows.Values)
        {
            if (window.ScopeKey != scopeKey || now >= window.Deadline)
            {
                continue;
            }

            // IsUnder needs a strict prefix, so a window whose report path is still a single file
            // contains nothing; containment starts once that path has widened to a directory.
            if (IsUnder(pending.TargetPath, window.ReportPath))
            {
                return window;
            }
        }

        return null;
    }

    private void Combine(Window window, PendingProtectionEvent pending)
    {
        // Example: masks 0x1 and then 0x2 give 0x3; within a window the mask only grows.
        window.CombinedRequestedAccess |= pending.Event.RequestedAccess;
        window.EventCount++;
        window.ReportPath = WidenScope(window.ReportPath, pending.TargetPath);
        _combinedCount++;
        _logger.Trace($"EventAggregator: [{pending.CorrelationId}] combined into open window " +
            $"[{window.First.CorrelationId}] (events: {window.EventCount}, " +
            $"scope: {window.ReportPath}, " +
            $"combined access: 0x{window.CombinedRequestedAccess:X})");
    }

    private void EmitWindow(Window window)
    {
        // The window reports through its first event, which is changed in place; the window has
        // already left _windows, so nothing can still combine into it.
        var pending = window.First;
        pending.Event.RequestedAccess = window.CombinedRequestedAccess;
        if (pending.Event is FsProtectionEvent fsEvent &&
            !string.Equals(window.ReportPath, pending.TargetPath, StringComparison.OrdinalIgnoreCase))
        {
            // The event and its wrapper are both updated, so they report the same widened path.
            fsEvent.TargetPath = window.ReportPath;
            pending.TargetPath = window.ReportPath;
        }

        if (window.EventCount > 1)
        {
            _logger.Trace($"EventAggregator: [{pending.CorrelationId}] closing window with {window.EventCount} combined events " +
                $"(combined access: 0x{window.CombinedRequestedAccess:X})");
        }

        RaiseWindowClosed(pending);
    }

    private void RaiseWindowClosed(PendingProtectionEvent pending)
    {
        try
        {
            WindowClosed?.Invoke(pending);
        }
        catch (Exception ex)
        {
            // Handler failures are logged and swallowed, so one failing report does not stop the
            // rest of an EmitWindows loop or surface in Add.
            _logger.Error(ex, $"EventAggregator: [{pending.CorrelationId}] WindowClosed handler failed");
        }
    }

    private void LogSummaryIfDue(DateTimeOffset now)
    {
        // Example: with the default 60 s interval and a summary at 0 s, an Add at 61 s logs the
        // counts if any are non-zero, then resets them and the timestamp.
        if (now - _lastSummary < _options.SummaryInterval)
        {
            return;
        }

        if (_combinedCount + _bypassCount > 0)
        {
            _logger.Info($"EventAggregator: combined {_combinedCount} events into open windows and " +
                $"bypassed {_bypassCount} events since the last summary");
        }

        _combinedCount = 0;
        _bypassCount = 0;
        _lastSummary = now;
    }

    /// <summary>
    /// The exact key is the scope key plus the target: target and caller identity for process
    /// events, key path and value name for registry events, and only the parent directory for all
    /// others, so files in one directory share a window.
    /// </summary>
    private static string BuildKey(PendingProtectionEvent pending, string scopeKey) =>
        $"{scopeKey}|{pending.Event switch
        {
            ProcessProtectionEvent process => $"{process.Target.ProcessId}|{process.Target.Image.Path}|{process.Caller.ProcessId}|{process.Caller.Image.Path}",
            RegistryProtectionEvent registry => $"{registry.KeyPath}|{registry.ValueName}",
            _ => ContainingDirectory(pending.TargetPath)
        }}";

    private static string BuildScopeKey(PendingProtectionEvent pending)
    {
        var evt = pending.Event;
        // Events that differ in type, action, operation, source process id or image, or calling
        // process path never share a window, either by exact key or by containment.
        return $"{(uint)pending.EventType}|{evt.Action}|{evt.Operation}|{evt.Source.ProcessId}|{evt.Source.Image.Path}|{pending.CallingProcessPath}";
    }

    private sealed class Window
    {
        /// <summary>
        /// This event is the one reported when the window closes; at emission, its requested mask
        /// and, for filesystem events, its path are overwritten.
        /// </summary>
        public PendingProtectionEvent First { get; set; } = null!;

        /// <summary>Union of the requested masks of the window's events.</summary>
        public uint CombinedRequestedAccess { get; set; }

        /// <summary>Events absorbed into the window, including the first.</summary>
        public int EventCount { get; set; }

        /// <summary>The non-path portion of the scope key; events may widen only windows with an equal scope.</summary>
        public string ScopeKey { get; set; } = string.Empty;

        /// <summary>The path the window reports: its path, or the deepest common parent of its events.</summary>
        public string? ReportPath { get; set; }

        /// <summary>Point in time after which the window is closed and reported.</summary>
        public DateTimeOffset Deadline { get; set; }
    }
}
