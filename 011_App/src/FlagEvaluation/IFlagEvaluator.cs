/*
 * Declares a check that takes two flags and returns a TunnelStatusResult.
 */
using TunnelStatus;

namespace FlagEvaluation
{
    public interface IFlagEvaluator
    {
        TunnelStatusResult RunCheck(bool first, bool second);
    }
}
