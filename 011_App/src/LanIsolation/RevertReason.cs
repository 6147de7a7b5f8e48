namespace LanIsolation
{
    /// <summary>
    /// Why LAN blocking is reverted: automatically, while switching the blocking rule group, on
    /// VPN disconnection, or because the process closes.
    /// </summary>
    public enum RevertReason
    {
        Auto,
        BlockingLanNetwork,
        VpnDisconnected,
        CloseProcess,
    }
}
