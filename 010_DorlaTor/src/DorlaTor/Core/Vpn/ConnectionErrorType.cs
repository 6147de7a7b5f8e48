namespace DorlaTor.Core.Vpn;

/// <summary>
/// Why a VPN connection attempt failed or ended.
/// </summary>
public enum ConnectionErrorType
{
    None = 0,
    NA,
    Success,
    Unknown,
    GeneralError,
    Error,
    Unexpected,
    ConnectionFailed,
    ConnectionCancelled,
    ConnectionWasCanceled,
    ConnectionTimeout,
    Aborted,
    BackgroundCancel,
    AuthFail,
    FailedInternal,
    Native,
    NetworkError,
    MetworkErrorTryPro,
    OpenVPNError,
    WireguardFailure,
    SplitTunnelingFailed,
    TemporarilyBlockedDevice,
    PermanentlyBlockedDevice,
    TokenExpired,
    SdpClosedError,
    SdpcNotConnected,
    CONNECTION_ERROR
}
