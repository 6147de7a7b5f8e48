/*
 * Turns a filesystem protection event into an enriched anti-tampering event through the shared
 * builder. It supplies a one-line summary text and a callback that attaches a file-operation
 * record holding the mapped operation, path, file name and requested access. Enrich casts its
 * input to FsProtectionEvent, so any other event type throws InvalidCastException.
 */
using System.IO;

using Com.EVBEZO.Yarkon.Agent.Events.Security.Events;

using Cphsmon.Api.Model;

using Zenrora.SelfProtection.Events.Constants;
using Zenrora.SelfProtection.Events.Helpers;
using Zenrora.SelfProtection.Events.Models;

namespace Zenrora.SelfProtection.Events.Enrichers;

public class FileSystemProtectionEventEnricher : IProtectionEventEnricher
{
    private readonly AntiTamperingEventBuilder _antiTamperingEventBuilder;

    public FileSystemProtectionEventEnricher(AntiTamperingEventBuilder antiTamperingEventBuilder)
    {
        _antiTamperingEventBuilder = antiTamperingEventBuilder;
    }

    public EnrichedProtectionEvent Enrich(Guid correlationId, ProtectionEventBase evt)
    {
        var fileSystemEvent = (FsProtectionEvent)evt;
        return _antiTamperingEventBuilder.Build(correlationId, fileSystemEvent, BuildGeneralInformation(fileSystemEvent), antiTamperingEvent =>
        {
            // A null TargetPath becomes an empty string for both the path and the file name;
            // Path.GetFileName keeps the part after the last separator, for example a.txt from
            // C:\p\a.txt.
            antiTamperingEvent.FileSystemOperation = new FileSystemOperation
            {
                Operation = MapFileSystemOperation(fileSystemEvent.Operation),
                FilePath = fileSystemEvent.TargetPath ?? string.Empty,
                FileName = Path.GetFileName(fileSystemEvent.TargetPath) ?? string.Empty,
                RequestedAccess = fileSystemEvent.RequestedAccess
            };
        });
    }

    private static string BuildGeneralInformation(FsProtectionEvent evt)
    {
        string actionText = AntiTamperingActions.ToActionText(evt.Action);
        string operation = MapFileSystemOperation(evt.Operation).ToString();
        // Example shape: the source image, its command line, "attempted Write on C:\p\a.txt —
        // Blocked by Anti-Tampering file protection".
        return $"{evt.Source.Image.Path} (cmd: {evt.Source.CommandLine}) attempted {operation} " +
            $"on {evt.TargetPath} — {actionText} by Anti-Tampering file protection";
    }

    /// <summary>
    /// Codes not listed here map to Unspecified rather than throwing, so an unexpected operation still
    /// yields an event.
    /// </summary>
    private static FileSystemOperationType MapFileSystemOperation(uint operation)
    {
        // OPEN and CREATE both map to Create, RENAME and NEW_HARDLINK both map to Rename, and
        // ACCESS joins unknown codes as Unspecified.
        return operation switch
        {
            Cphsmon.Api.Enums.FileOperations.ACCESS => FileSystemOperationType.Unspecified,
            Cphsmon.Api.Enums.FileOperations.OPEN => FileSystemOperationType.Create,
            Cphsmon.Api.Enums.FileOperations.CREATE => FileSystemOperationType.Create,
            Cphsmon.Api.Enums.FileOperations.READ => FileSystemOperationType.Read,
            Cphsmon.Api.Enums.FileOperations.WRITE => FileSystemOperationType.Write,
            Cphsmon.Api.Enums.FileOperations.RENAME => FileSystemOperationType.Rename,
            Cphsmon.Api.Enums.FileOperations.NEW_HARDLINK => FileSystemOperationType.Rename,
            Cphsmon.Api.Enums.FileOperations.DELETE => FileSystemOperationType.Delete,
            _ => FileSystemOperationType.Unspecified
        };
    }
}
