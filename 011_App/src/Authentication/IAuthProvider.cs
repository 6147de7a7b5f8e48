/*
 * Declares one method whose auth token result comes back as a HealthProbeResult.
 */
using HealthProbes;

namespace Authentication
{
    public interface IAuthProvider
    {
        HealthProbeResult GetAuthToken();
    }
}
