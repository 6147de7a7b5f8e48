/*
 * Turns a raw driver protection event into an anti-tampering event wrapped with its capture time.
 * Build maps the driver action once and uses it for both the event's action and its metadata
 * severity. It then gathers the source process and image details and lets the caller's callback
 * fill in the type-specific operation. Each helper that touches paths, the disk or the timestamp
 * catches its own exceptions, logs a warning with the correlation id and falls back to an empty
 * string, zero or a default time, so one bad field does not lose the whole event.
 */
using Cphsmon.Api.Model;
using Com.EVBEZO.Yarkon.Agent.Common;
using Com.EVBEZO.Yarkon.Agent.Events.Security.Events;
using Com.EVBEZO.Yarkon.Common;
using Zenrora.SelfProtection.Events.Models;

namespace Zenrora.SelfProtection.Events.Helpers;

/// <summary> Builds an <see cref="EnrichedProtectionEvent"/> from a raw driver protection event. </summary>
public class AntiTamperingEventBuilder
{
    /// <summary> Builds an enriched event; <paramref name="setOperation"/> fills in the event-type-specific operation. </summary>
    public EnrichedProtectionEvent Build(
        Guid correlationId,
        ProtectionEventBase evt,
        string generalInformation,
        Action<AntiTamperingEvent> setOperation)
    {
        // The mapped value feeds both Action and Severity, so the two always agree: action 1 gives
        // ActionBlock and SeverityMedium, and any other value, such as 0, gives ActionDetect and
        // SeverityLow.
        var action = MapAction(evt.Action);

        var antiTamperingEvent = new AntiTamperingEvent
        {
            Action = action,
            Source = BuildSource(correlationId, evt),
            Metadata = BuildMetadata(action),
            GeneralInformation = generalInformation,
        };

        // Runs after the common fields are set; an exception thrown by the callback is not caught
        // here and leaves Build without a result.
        setOperation(antiTamperingEvent);

        return new EnrichedProtectionEvent
        {
            Event = antiTamperingEvent,
            CaptureTime = ConvertCaptureTime(correlationId, evt.Timestamp),
        };
    }

    /// <summary> Converts a kernel FILETIME (100ns ticks since 1601-01-01 UTC) to <see cref="DateTimeOffset"/>; defaults on error. </summary>
    private static DateTimeOffset ConvertCaptureTime(Guid correlationId, long fileTime)
    {
        try
        {
            // For example, a fileTime of 0 becomes 1601-01-01 00:00 UTC, while a negative value
            // makes FromFileTimeUtc throw and falls through to the default below.
            return new DateTimeOffset(DateTime.FromFileTimeUtc(fileTime));
        }
        catch (Exception ex)
        {
            _logger.Warn(ex, $"[{correlationId}] Failed to convert kernel FILETIME timestamp ({fileTime}) to DateTimeOffset");
            return default;
        }
    }

    private static AntiTamperingSource BuildSource(Guid correlationId, ProtectionEventBase evt)
    {
        // A null image path becomes an empty FilePath; the helpers then return an empty name and
        // type, and FileInfo rejects the null so the size falls back to 0.
        return new AntiTamperingSource
        {
            ProcessContext = new ProcessContext
            {
                ProcessId = evt.Source.ProcessId,
                ParentProcessId = evt.Source.ParentProcessId,
            },
            ProcessFile = new FileDetails
            {
                FilePath = evt.Source.Image.Path ?? string.Empty,
                FileName = SafeGetFileName(correlationId, evt.Source.Image.Path),
                FileType = SafeGetExtension(correlationId, evt.Source.Image.Path),
                FileSize = GetFileSize(correlationId, evt.Source.Image.Path),
                FileMd5 = evt.Source.Image.Md5 ?? string.Empty,
                FileSha1 = evt.Source.Image.Sha1 ?? string.Empty,
                FileSha256 = evt.Source.Image.Sha256 ?? string.Empty,
            },
        };
    }

    private static EventMetadata BuildMetadata(CommonAction action) =>
        new()
        {
            Product = CommonProduct.ProductAntiTampering,
            ProductFamily = CommonProductFamily.ProductFamilyAntiTampering,
            Severity = action == CommonAction.ActionBlock ? CommonSeverity.SeverityMedium : CommonSeverity.SeverityLow,
            ProtectionType = CommonProtectionType.ProtectionTypeBehavioral,
        };

    // The driver reports 1 for a blocked attempt.
    private static CommonAction MapAction(uint action) =>
        action == 1 ? CommonAction.ActionBlock : CommonAction.ActionDetect;

    private static string SafeGetFileName(Guid correlationId, string path)
    {
        try
        {
            return Path.GetFileName(path) ?? string.Empty;
        }
        catch (Exception ex)
        {
            _logger.Warn(ex, $"[{correlationId}] Failed to get file name from path ({path})");
            return string.Empty;
        }
    }

    private static string SafeGetExtension(Guid correlationId, string path)
    {
        try
        {
            return Path.GetExtension(path) ?? string.Empty;
        }
        catch (Exception ex)
        {
            _logger.Warn(ex, $"[{correlationId}] Failed to get file extension from path ({path})");
            return string.Empty;
        }
    }

    private static long GetFileSize(Guid correlationId, string path)
    {
        try
        {
            var fileInfo = new FileInfo(path);
            // The size is read from disk when the event is built, not when it was captured, so a
            // file removed since then reports 0.
            return fileInfo.Exists ? fileInfo.Length : 0;
        }
        catch (Exception ex)
        {
            _logger.Warn(ex, $"[{correlationId}] Failed to get file size from path ({path})");
            return 0;
        }
    }
    private static readonly NLog.Logger _logger = NLog.LogManager.GetLogger("selfprotection");
}
