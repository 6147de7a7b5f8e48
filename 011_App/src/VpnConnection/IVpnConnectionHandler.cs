using System.Threading;
using System.Threading.Tasks;
using DorlaTor.Core.Vpn;

namespace VpnConnection
{
    /// <summary>
    /// Callback surface the VPN client uses to report errors and ask for reconnects or disconnects.
    /// </summary>
    public interface IVpnConnectionHandler
    {
        void OnConnectionError(ConnectionErrorType connErrorType);
        Task Reconnect(string reason);
        /// <summary>
        /// A null reconnect argument leaves the choice between a new connection and a reconnect to
        /// the implementation.
        /// </summary>
        Task<ConnectionErrorType> OnConnectVpn(bool? reconnect);
        Task OnDisconnectVpn(DorlaTor.Core.Ipc.Service.DisconnectVpnArgs args);
        Task DisconnectVpn(DorlaTor.Core.Ipc.Service.DisconnectVpnArgs args);
        VPNConnectionState CurrentConnectionState { get; }
        void ReconnectSdp();
        void OnProtocolLevelReconnect();
        int GetConnectionTimeout();
        /// <summary>
        /// Resolves true once the connection is open and able to send; the token lets callers stop
        /// waiting.
        /// </summary>
        Task<bool> WhenOpenedAndCanSend(CancellationToken cancellationToken = default(CancellationToken));
        void OnConnectionRestored();
    }
}
