using HealthProbes;

namespace RouteHealth
{
    /// <summary>
    /// Reports a tunnel route still present after disconnecting. A null result means healthy.
    /// </summary>
    public interface IRouteHealthCheck
    {
        HealthProbeResult? Evaluate();
    }
}
