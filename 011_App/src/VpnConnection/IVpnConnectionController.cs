/*
 * Declares the VPN connection controller's operations. These cover connecting and disconnecting,
 * reconnecting at session and protocol level, and reacting to connection errors, restored
 * connections and exhausted restricted-network retries. It also exposes the current state and
 * timeout, and a wait, cancellable by token, for the connection to be open and able to send.
 */
using System.Threading.Tasks;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Vpn;
using System.Threading;

namespace VpnConnection
{
    public interface IVpnConnectionController
    {
        void OnConnectionError(ConnectionErrorType connErrorType);
        Task Reconnect(string reason);
        Task<ConnectionErrorType> OnConnectVpn(bool? isReconnect);
        Task OnDisconnectVpn(DisconnectVpnArgs args);
        Task DisconnectVpn(DisconnectVpnArgs args);
        void ReconnectSdp();
        void OnProtocolLevelReconnect();
        VPNConnectionState CurrentConnectionState { get; }
        int GetConnectionTimeout();
        Task<bool> WhenOpenedAndCanSend(CancellationToken cancellationToken = default);
        void OnConnectionRestored();
        void OnRestrictedNetworkRetriesExhausted();
    }
}
