namespace TunnelStatus;

/// <summary>
/// Why a tunnel check failed.
/// </summary>
public enum TunnelStatusError
{
    TunnelDisconnectedError,
    ProtocolNotSupportedError,
}
