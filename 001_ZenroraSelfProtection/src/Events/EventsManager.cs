using Cphsmon.Api.Model;
using Zenrora.SelfProtection.Events.Aggregation;
using Zenrora.SelfProtection.Events.Enrichers;
using Zenrora.SelfProtection.Events.Filtering;
using Zenrora.SelfProtection.Events.Models;
using Zenrora.SelfProtection.Events.Throttle;
using DorlaTor.Core.EventReporter;

namespace Zenrora.SelfProtection.Events;

/// <summary>
/// Coordinates self-protection event handling: filters out events from recognized
/// antivirus processes, forwards the remaining events to the matching enricher,
/// throttles and reports the enriched events to the server.
/// </summary>
public class EventsManager : IEventsManager
{
    private const string LogPrefix = "[SelfProtectionEventsManager]";

    private static readonly NLog.Logger _logger = NLog.LogManager.GetLogger("selfprotection");
    private static readonly TimeSpan FilteredSummaryInterval = TimeSpan.FromSeconds(60);

    private readonly ProcessProtectionEventEnricher _processEnricher;
    private readonly FileSystemProtectionEventEnricher _fileSystemEnricher;
    private readonly RegistryProtectionEventEnricher _registryEnricher;
    private readonly IEventReporter _eventReporter;
    private readonly EventThrottler _throttler;
    private readonly IAntivirusProcessRegistry _antivirusRegistry;
    private readonly EventAggregator _aggregator;
    private readonly TimeProvider _timeProvider;

    /// <summary>
    /// One lock covers both drop counters and the summary timestamp, so counting a drop and
    /// resetting after a summary happen as one step, and a drop counted by one caller is not lost
    /// in another caller's reset.
    /// </summary>
    private readonly object _filteredLock = new();
    private DateTimeOffset _lastFilteredSummary;
    private int _antivirusDropCount;
    private int _policyDropCount;

    /// <summary> Creates an event manager that enriches events with the given enrichers and reports via <see cref="IEventReporter"/>. </summary>
    /// <param name="timeProvider"> Clock abstraction used to time the filtered-event summary; defaults to the system clock. </param>
    public EventsManager(
        ProcessProtectionEventEnricher processEnricher,
        FileSystemProtectionEventEnricher fileSystemEnricher,
        RegistryProtectionEventEnricher registryEnricher,
        IEventReporter eventReporter,
        EventThrottler throttler,
        IAntivirusProcessRegistry antivirusRegistry,
        EventAggregator aggregator,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(processEnricher);
        ArgumentNullException.ThrowIfNull(fileSystemEnricher);
        ArgumentNullException.ThrowIfNull(registryEnricher);
        ArgumentNullException.ThrowIfNull(eventReporter);
        ArgumentNullException.ThrowIfNull(throttler);
        ArgumentNullException.ThrowIfNull(antivirusRegistry);
        ArgumentNullException.ThrowIfNull(aggregator);

        _processEnricher = processEnricher;
        _fileSystemEnricher = fileSystemEnricher;
        _registryEnricher = registryEnricher;
        _eventReporter = eventReporter;
        _throttler = throttler;
        _antivirusRegistry = antivirusRegistry;
        _aggregator = aggregator;
        _timeProvider = timeProvider ?? TimeProvider.System;
        // The summary clock starts at construction, so the first filtered-event summary comes no
        // earlier than 60 seconds after the manager is created.
        _lastFilteredSummary = _timeProvider.GetUtcNow();
        // Reporting happens only in this handler; ReportAntiTamperingEvent never calls the
        // reporter itself.
        _aggregator.WindowClosed += OnAggregationWindowClosed;
    }

    /// <inheritdoc />
    public void ReportAntiTamperingEvent(Guid correlationId, ProtectionEventType eventType, ProtectionEventBase evt)
    {
        try
        {
            // Extract the string paths from the union event (it doesn't expose paths directly)
            string targetPath;
            string callingProcessPath;

            // The casts assume evt's runtime type matches eventType. A mismatch throws
            // InvalidCastException, which the catch below logs, and the event is lost.
            switch (eventType)
            {
                case ProtectionEventType.Process:
                    var processEvt = (ProcessProtectionEvent)evt;
                    targetPath = processEvt.Target.Image.Path;
                    callingProcessPath = processEvt.Caller.Image.Path;
                    break;
                case ProtectionEventType.FileSystem:
                    var fsEvt = (FsProtectionEvent)evt;
                    targetPath = fsEvt.TargetPath;
                    // File-system and registry events carry no caller, so the caller path is
                    // empty. It still goes into the throttler's dedup key.
                    callingProcessPath = string.Empty;
                    break;
                case ProtectionEventType.Registry:
                    var regEvt = (RegistryProtectionEvent)evt;
                    // Example: key path "K" with value name "V" gives target "K\V". A null or
                    // empty value name leaves the target as the bare key path.
                    targetPath = string.IsNullOrEmpty(regEvt.ValueName)
                        ? regEvt.KeyPath
                        : $"{regEvt.KeyPath}\\{regEvt.ValueName}";
                    callingProcessPath = string.Empty;
                    break;
                default:
                    // Unknown types return before any filter, so they are not counted in the
                    // filtered-event summary.
                    _logger.Warn($"{LogPrefix} [{correlationId}] unknown protection event type: {eventType}");
                    return;
            }

            // Security tools legitimately touch protected resources; drop their events.
            if (IsFromAntivirusProcess(correlationId, evt))
            {
                return;
            }

            // This runs after the antivirus check, so an event that matches both filters is
            // counted once, as an antivirus drop.
            var dropReason = ProtectionEventForwardingPolicy.GetDropReason(eventType, evt);
            if (dropReason != null)
            {
                // Known not to signal real tampering:
                //   - known benign calling processes
                //   - blocked requests whose requested access carries no tampering right
                //   - benign (process, access-right) combinations
                CountFilteredEvent(isAntivirusDrop: false);
                _logger.Trace($"{LogPrefix} [{correlationId}] dropping event ({dropReason}): " +
                    $"requestedAccess = 0x{evt.RequestedAccess:X}, source: {evt.Source.Image.Path}" +
                    (evt is ProcessProtectionEvent p ? $", caller: {p.Caller.Image.Path}" : string.Empty));
                return;
            }

            // Buffer the event; it is processed when its aggregation window closes.
            _aggregator.Add(new PendingProtectionEvent
            {
                CorrelationId = correlationId,
                EventType = eventType,
                Event = evt,
                TargetPath = targetPath,
                CallingProcessPath = callingProcessPath,
            });
        }
        catch (Exception ex)
        {
            // Exceptions are logged and swallowed, so the caller never sees a failure and the
            // event is not reported.
            _logger.Error(ex, $"{LogPrefix} [{correlationId}] failed to report anti-tampering event ({eventType})");
        }
    }

    /// <summary>
    /// Fires when a pending event leaves the aggregation window: enriches the buffered
    /// event, throttles it and reports it to the server.
    /// </summary>
    private void OnAggregationWindowClosed(PendingProtectionEvent pending)
    {
        var correlationId = pending.CorrelationId;
        var eventType = pending.EventType;

        try
        {
            // The enricher is chosen before throttling, so an unsupported type throws before it
            // can record a dedup key or use up a rate slot.
            var enricher = SelectEnricher(correlationId, eventType);

            // Throttling comes before enrichment, so dropped events skip enrichment, which reads
            // the source file's size from disk.
            if (!_throttler.ShouldSend(
                    correlationId,
                    (uint)eventType,
                    pending.Event.Source.Image.Path,
                    pending.TargetPath,
                    pending.CallingProcessPath,
                    pending.Event.Operation,
                    pending.Event.Action,
                    pending.Event.RequestedAccess))
            {
                _logger.Trace($"{LogPrefix} [{correlationId}] event throttled, skipping report ({eventType})");
                return;
            }

            var enrichedEvent = enricher.Enrich(correlationId, pending.Event);
            _logger.Trace(
                $"{LogPrefix} [{correlationId}] event with type ({eventType}) was successfully enriched, " +
                $"reporting to the server");

            // User SID and name come from the raw event's source; null values become empty strings
            // in BuildReportingEvent.
            _eventReporter.ReportEvent(BuildReportingEvent(
                enrichedEvent,
                pending.Event.Source.UserSid,
                pending.Event.Source.UserName));
        }
        catch (Exception ex)
        {
            _logger.Error(ex, $"{LogPrefix} [{correlationId}] failed to report anti-tampering event ({eventType})");
        }
    }

    /// <summary> Chooses the enricher matching the protection event type; throws for unknown types. </summary>
    private IProtectionEventEnricher SelectEnricher(Guid correlationId, ProtectionEventType eventType) =>
        eventType switch
        {
            ProtectionEventType.Process => _processEnricher,
            ProtectionEventType.FileSystem => _fileSystemEnricher,
            ProtectionEventType.Registry => _registryEnricher,
            _ => ThrowUnsupportedEventType(correlationId, eventType),
        };

    /// <summary>
    /// Declared with a return type so it can sit in a switch arm. It never returns normally.
    /// </summary>
    private IProtectionEventEnricher ThrowUnsupportedEventType(Guid correlationId, ProtectionEventType eventType)
    {
        _logger.Error($"{LogPrefix} [{correlationId}] no enricher for protection event type: {eventType}");
        throw new ArgumentOutOfRangeException(nameof(eventType), eventType, "Unsupported protection event type");
    }

    /// <summary>
    /// Returns true when the event originates from a recognized antivirus process - by its own image
    /// path, or (process events) by its caller's image path. Such events are dropped and not forwarded.
    /// </summary>
    private bool IsFromAntivirusProcess(Guid correlationId, ProtectionEventBase evt)
    {
        // The source image is checked first. For process events a match on the caller's image also
        // counts.
        if (_antivirusRegistry.TryGetAntivirusVendor(evt.Source.Image.Path, out var vendor))
        {
            CountFilteredEvent(isAntivirusDrop: true);
            _logger.Trace($"{LogPrefix} [{correlationId}] dropping event from recognized antivirus '{vendor}' " +
                $"(source: {evt.Source.Image.Path})");
            return true;
        }

        if (evt is ProcessProtectionEvent processEvt &&
            _antivirusRegistry.TryGetAntivirusVendor(processEvt.Caller.Image.Path, out vendor))
        {
            CountFilteredEvent(isAntivirusDrop: true);
            _logger.Trace($"{LogPrefix} [{correlationId}] dropping event from recognized antivirus '{vendor}' " +
                $"(caller: {processEvt.Caller.Image.Path})");
            return true;
        }

        return false;
    }

    /// <summary> Counts a dropped event and logs an aggregated summary at most once per interval. </summary>
    private void CountFilteredEvent(bool isAntivirusDrop)
    {
        lock (_filteredLock)
        {
            if (isAntivirusDrop)
            {
                _antivirusDropCount++;
            }
            else
            {
                _policyDropCount++;
            }

            var now = _timeProvider.GetUtcNow();
            // The summary is checked only when a drop is counted. Drops since the last summary
            // stay unlogged until a later drop arrives after the interval.
            if (now - _lastFilteredSummary < FilteredSummaryInterval)
            {
                return;
            }

            // Example: a drop at 30 s is only counted. A drop at 61 s logs both totals, resets
            // them, and restarts the interval at 61 s.
            _logger.Info($"{LogPrefix} filtered {_antivirusDropCount} events from recognized antivirus processes " +
                $"and {_policyDropCount} events dropped by the forwarding policy since the last summary");
            _antivirusDropCount = 0;
            _policyDropCount = 0;
            _lastFilteredSummary = now;
        }
    }

    /// <summary>
    /// If the capture time failed to convert, EventTime becomes DateTimeOffset's default (its
    /// minimum value) in UTC.
    /// </summary>
    private static ReportingEvent BuildReportingEvent(
        EnrichedProtectionEvent enrichedEvent,
        string? osUserSid,
        string? osUserName) =>
        new()
        {
            EventName = "security|anti_tampering_event",
            EventTime = enrichedEvent.CaptureTime.UtcDateTime,
            OsUserSid = osUserSid ?? string.Empty,
            OsUserName = osUserName ?? string.Empty,
            Context =
            {
                ["antiTamperingEvent"] = enrichedEvent.Event,
            },
        };
}
