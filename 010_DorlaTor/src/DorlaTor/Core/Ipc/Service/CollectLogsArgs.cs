namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Arguments of ILogsCollectionSvc.CollectLogs.
/// </summary>
public class CollectLogsArgs
{

}
