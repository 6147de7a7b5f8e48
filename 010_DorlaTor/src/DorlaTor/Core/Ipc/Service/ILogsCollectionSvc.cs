using System.Threading.Tasks;

namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Support log collection.
/// </summary>
public interface ILogsCollectionSvc
{
    Task CollectLogs(CollectLogsArgs args);

    Task CancelLogsCollection();
}
