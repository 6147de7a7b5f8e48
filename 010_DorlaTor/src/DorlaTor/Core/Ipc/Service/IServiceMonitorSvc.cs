using System.Threading.Tasks;

namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Watches the desktop client process and restarts the agent on request.
/// </summary>
public interface IServiceMonitorSvc
{
    bool IsUiRunning();

    Task RestartAgent();
}
