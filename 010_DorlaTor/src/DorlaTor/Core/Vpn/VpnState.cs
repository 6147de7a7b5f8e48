namespace DorlaTor.Core.Vpn;

/// <summary>
/// State of one tunnel protocol inside the tunnel host.
/// </summary>
public enum VpnState
{
    Idle = 0,
    Connecting,
    Connected,
    Reconnecting,
    Disconnecting,
    Failed
}
