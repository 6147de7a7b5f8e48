using HealthProbes;

namespace UiProcessHealth
{
    /// <summary>
    /// Reports a missing desktop app process. A null result means healthy.
    /// </summary>
    public interface IUiProcessHealthCheck
    {
        HealthProbeResult? Evaluate();
    }
}
