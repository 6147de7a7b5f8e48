using System.Threading.Tasks;

namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Agent update commands.
/// </summary>
public interface IAgentUpdatesSvc
{
    Task<int> GetFailedUpdatesCount();

    Task<bool> StartDownloadUpdateTask(bool silent);

    Task CancelDownloadUpdateTask();

    Task DeleteDownloadedInstaller();

    Task<bool> PerformAutoUpdateIfRequired();

    Task<bool> StartManualDowngrade();

    Task<bool> ExecuteUpdater(bool isForced = false);

    Task OnUpgradeCompleted(bool isSucceed);
}
