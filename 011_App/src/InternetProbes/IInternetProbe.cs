using InternetStatus;

namespace InternetProbing
{
    /// <summary>
    /// The internet reachability check the connectivity health monitor runs. InternetProbes.InternetProbe
    /// implements it.
    /// </summary>
    public interface InternetProbe
    {
        InternetCheckResult RunCheck();
    }
}
