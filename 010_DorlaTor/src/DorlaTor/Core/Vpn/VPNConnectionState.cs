namespace DorlaTor.Core.Vpn;

/// <summary>
/// State of a VPN connection as the service reports it to its clients. The first three values are fixed: clients compare against 0, 1 and 2.
/// </summary>
public enum VPNConnectionState
{
    Disconnected = 0,
    Connecting = 1,
    Connected = 2,
    Disconnecting,
    Reconnecting,
    Stopped,
    Failed,
    Error,
    Removing,
    NotConnected,
    Paused,
    Degraded,
    Interrupted,
    Initializing,
    Initialized,
    WaitingForNetwork,
    Switching,
    Searching,
    InProgress,
    Encrypting,
    Dedicated,
    ConnectingAfterDisconnect,
    Broken,
    Authenticating
}
