/*
 * Immutable tunnel failure reason, created only through two factories that each set one fixed
 * TunnelStatusError value.
 */
using DorlaTor.Core.EventReporters;

namespace TunnelStatus;

public class TunnelStatusResult
{
    public TunnelStatusError Reason { get; }

    private TunnelStatusResult(TunnelStatusError errorType)
    {
        Reason = errorType;
    }

    public static TunnelStatusResult CreatePostConnectFailure() =>
        new(TunnelStatusError.TunnelDisconnectedError);

    public static TunnelStatusResult CreateProtocolFallback() =>
        new(TunnelStatusError.ProtocolNotSupportedError);
}
