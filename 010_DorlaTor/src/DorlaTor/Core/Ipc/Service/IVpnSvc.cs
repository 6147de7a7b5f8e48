using DorlaTor.Core.Ipc.Model;
using System.Threading.Tasks;

namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// VPN commands of the agent service.
/// </summary>
public interface IVpnSvc
{
    Task PushStateToClient();

    Task<VpnNetworks> GetVpnNetworksList();

    Task<VpnConnectionInfo> GetCurrentConnectionInfo();

    Task<(string, bool)> GetBestNetworkId();

    /// <summary>
    /// The flag tells whether the network is the automatic location.
    /// </summary>
    Task SelectNetwork((string, bool) network);

    Task SelectProtocol(ProtocolType protocol);

    Task ConnectVpnByUser();

    Task DisconnectVpn(DisconnectVpnArgs args);

    Task DisConnectAll(DisconnectVpnArgs args);

    Task Terminate(string reason);
}
