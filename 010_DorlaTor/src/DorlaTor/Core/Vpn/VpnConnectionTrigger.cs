namespace DorlaTor.Core.Vpn
{
    /// <summary>
    /// Triggers of the agent's VPN connection state machine.
    /// </summary>
    public enum VpnConnectionTrigger
    {
        Connect,
        Disconnect,
        Reconnect,
        ReconnectAttempted,
        ConnectingSucceeded,
        ConnectingFailed,
        DisconnectingSucceeded,
        ConnectionInterrupted,
        ConnectionRestored,
        NetworkChanged,
        ProtocolChanged,
        AlwaysOnChanged,
        TrustedWiredNetworkChanged,
        TrustedWirelessNetworkChanged,
        LoggedIn,
        ForceUpdateChanged,
        UserPreLoginStarting,
        SleepModeChanged,
        WireGuardConnectionFailed,
    }
}
