namespace DorlaTor.Core.Ipc.Model;

/// <summary>
/// Sent when a log collection ends: how it ended, the file it made (or uploaded), the support
/// ticket it went to, if any, and the folder the logs were collected into.
/// </summary>
public record LogsCollectionCompletedArgs(LogCollectionCompletedStatus LogCollectionCompletedStatus, string FileName, string TicketNumber, string FolderPath);
