using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Vpn;

namespace Vpn.Protocols
{
    /// <summary>
    /// One tunnel protocol hosted by the VpnHost: connects and disconnects its tunnel and reports
    /// each state change.
    /// </summary>
    internal interface IVpnProtocol : IDisposable
    {
        ProtocolType ProtocolType { get; }

        VpnState CurrentState { get; }

        event EventHandler<StatusEvent> StatusChanged;

        Task<VpnConnectionInfo> ConnectAsync(VpnTunnelConfig config, long? tunnelInstanceId, CancellationToken ct);

        Task DisconnectAsync();
    }
}
