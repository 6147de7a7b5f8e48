namespace GatewayDial
{
    /// <summary>
    /// Where the dial to the VPN gateway stands: the connection reports the start of the dial
    /// (OnGatewayDialStarting) and, for WireGuard, the first handshake; the VPN service host
    /// returns to Disconnected when the tunnel goes down.
    /// </summary>
    public enum ApplyResult
    {
        Disconnected,
        Connecting,
        Connected,
    }
}
