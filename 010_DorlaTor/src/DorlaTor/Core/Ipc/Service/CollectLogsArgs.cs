using DorlaTor.Core.SupportTools;

namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Arguments of ILogsCollectionSvc.CollectLogs.
/// </summary>
public class CollectLogsArgs
{
    public CollectLogsRequest LogsRequest { get; set; }

    public LogsCollectionMode LogsMode { get; set; }
}
