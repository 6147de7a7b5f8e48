using HealthProbes;

namespace HealthCheckContracts;

/// <summary>
/// One probe returns one result; callers combine the results of several probes.
/// </summary>
public interface IHealthProbe
{
    HealthProbeResult CheckHealth();
}
