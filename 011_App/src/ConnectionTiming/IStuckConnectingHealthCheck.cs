using HealthProbes;

namespace StuckConnecting
{
    /// <summary>
    /// Reports a connection that stays in Connecting or Reconnecting past its timeout. A null result means healthy.
    /// </summary>
    public interface IStuckConnectingHealthCheck
    {
        HealthProbeResult? Evaluate();
    }
}
