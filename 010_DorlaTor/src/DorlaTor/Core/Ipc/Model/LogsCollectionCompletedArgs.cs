namespace DorlaTor.Core.Ipc.Model;

/// <summary>
/// Sent when a log collection ends.
/// </summary>
public class LogsCollectionCompletedArgs
{
    public LogsCollectionCompletedArgs()
    {
    }

    public LogsCollectionCompletedArgs(LogCollectionCompletedStatus status, string fileName, string ticketNumber, string folderPath)
    {
        LogCollectionCompletedStatus = status;
        FileName = fileName;
        TicketNumber = ticketNumber;
        FolderPath = folderPath;
    }

    public LogCollectionCompletedStatus LogCollectionCompletedStatus { get; set; }

    /// <summary>The archive of the collected logs (or where it was uploaded).</summary>
    public string FileName { get; set; }

    /// <summary>The support ticket the logs were sent for, when there is one.</summary>
    public string TicketNumber { get; set; }

    /// <summary>The folder the collected logs are in.</summary>
    public string FolderPath { get; set; }
}
