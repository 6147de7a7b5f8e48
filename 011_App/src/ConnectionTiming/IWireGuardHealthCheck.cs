using HealthProbes;

namespace WireGuardHealth
{
    /// <summary>
    /// Reports the WireGuard host process missing while a WireGuard connection is up. A null result means healthy.
    /// </summary>
    public interface IWireGuardHealthCheck
    {
        HealthProbeResult? Evaluate();
    }
}
