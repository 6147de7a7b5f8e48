namespace VpnServices
{
    /// <summary>
    /// The VPN service host as the connection state machine and the VPN connections see it (their
    /// status sink): the connection manager's calls plus the start of a gateway dial, which the
    /// WireGuard and OpenVPN connections report. VpnService.VpnServiceHost implements it.
    /// </summary>
    public interface IVpnService : VpnConnection.IVpnConnectionManager
    {
        void OnGatewayDialStarting();
    }
}
