using System.Threading;
using System.Threading.Tasks;
using DorlaTor.Core.Ipc.Service;

namespace VpnConnection;

/// <summary>
/// Drives the VPN connection, including reconnects and fallback to a restricted connection.
/// </summary>
public interface IVpnConnectionManager
{
    void OnConnectionError(DorlaTor.Core.Vpn.ConnectionErrorType connErrorType);
    Task Reconnect(string protocol);
    Task FallbackToRestricted();
    /// <summary>
    /// A null argument leaves the protocol choice to availability; true forces the protocol even
    /// when it is not available.
    /// </summary>
    Task<DorlaTor.Core.Vpn.ConnectionErrorType> OnConnectVpn(bool? forceProtocolIgnoringAvailability);
    Task OnDisconnectVpn(DisconnectVpnArgs e);
    Task DisconnectVpn(DisconnectVpnArgs e);
    void ReconnectSdp();
    void OnProtocolLevelReconnect();
    DorlaTor.Core.Vpn.VPNConnectionState CurrentConnectionState { get; }
    int GetConnectionTimeout();
    /// <summary>
    /// Completes with whether the connection opened and can send; cancelling the token stops the
    /// wait.
    /// </summary>
    Task<bool> WhenOpenedAndCanSend(CancellationToken cancellationToken = default(CancellationToken));
    void OnConnectionRestored();
    /// <summary>
    /// Called once restricted network retries run out, after FallbackToRestricted attempts have
    /// failed.
    /// </summary>
    void OnRestrictedNetworkRetriesExhausted();
    bool IsRestrictedConnection();
    void OnHandshakeReceived();
}
