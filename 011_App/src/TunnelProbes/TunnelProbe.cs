/*
 * Classifies a tunnel failure from two flags, with fallback checked before handshake. Fallback
 * maps to ProtocolNotSupported, and a prior handshake maps to a post-connect disconnect. When
 * neither flag is set, no result is produced.
 */
using TunnelStatus;
using NLog;
using FlagEvaluation;

namespace TunnelProbes;

public class TunnelProbe : IFlagEvaluator
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public TunnelStatusResult RunCheck(
        bool hadHandshake,
        bool isFallback)
    {
        if (isFallback)
        {
            Logger.Trace("Tunnel probe: protocol fallback detected");
            return TunnelStatusResult.CreateProtocolFallback();
        }

        if (hadHandshake)
        {
            Logger.Trace(
                "Tunnel probe: post-connect failure — handshake was previously received");
            return TunnelStatusResult.CreatePostConnectFailure();
        }

        Logger.Trace(
            "Tunnel probe: handshake never received — deferring to Cat 5 gateway event");
        // Null means no tunnel verdict, so callers must handle a null result.
        return null;
    }
}
