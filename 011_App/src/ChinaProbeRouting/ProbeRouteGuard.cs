using Profiles.Catalog;

namespace ProbeRouteGuards
{
    /// <summary>
    /// Opens the route and firewall scope a China probe pass runs in; disposing the scope closes
    /// it. ChinaProbeRouter implements it.
    /// </summary>
    public interface ProbeRouteGuard
    {
        IProfileCatalog CreateProbeRoute();
    }
}
