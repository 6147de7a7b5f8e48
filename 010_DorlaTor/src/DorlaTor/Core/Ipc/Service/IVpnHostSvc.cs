using DorlaTor.Core.Ipc.Model;
using System.Threading.Tasks;

namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Commands the agent service sends to the tunnel host.
/// </summary>
public interface IVpnHostSvc
{
    Task StartTunnel(StartTunnelArgs args);

    Task StopTunnel();

    Task SetLogSeverity(string severity);

    Task Shutdown();
}
