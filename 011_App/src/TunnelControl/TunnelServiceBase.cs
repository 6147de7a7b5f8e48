using System.Threading.Tasks;
using DorlaTor.Core;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Vpn;
using RecoveryControl;

namespace TunnelServices
{
    /// <summary>
    /// Starts, confirms and stops the WireGuard tunnel that the VpnHost service holds.
    /// WireGuardTunnelController implements it.
    /// </summary>
    public interface TunnelServiceBase
    {
        void RegisterCallback(IRecoveryController callback);

        Task<ConnectionErrorType> StartTunnelAsync(StartTunnelArgs args);

        Task<bool> WaitForConnectionAsync();

        Task StopTunnelAsync();

        INetworkAdapter FindTunnelAdapter();
    }
}
