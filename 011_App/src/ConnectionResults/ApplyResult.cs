namespace ConnectionResults
{
    /// <summary>
    /// What registering a network's configuration with a VPN connection means for the tunnel
    /// (VpnConnectionBase.RegisterConnection, through IVpnConnection.ResolveGateway).
    /// </summary>
    public enum ApplyResult
    {
        NewConnectionAdded,
        CurrentConnectionUpdateResult_NoActionRequired,
        CurrentConnectionUpdateResult_ReconnectNeeded,
        CurrentConnectionUpdateResult_RefreshSplitTunnelingHostsIpMap,
    }
}
