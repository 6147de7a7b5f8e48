namespace DorlaTor.Core.Ipc.Model;

/// <summary>
/// Who asked for a log collection, which decides what is collected and where it goes.
/// </summary>
public enum LogsCollectionMode
{
    Manual,
    Automatic,
    SupportTicket,
    FireFlyLogs,
    CliTroubleshoot
}
