using System.Collections.Generic;
using ProbeEndpoints;
using ApplyResult = global::FirewallResults.ApplyResult;

namespace FirewallScopes
{
    /// <summary>
    /// The firewall allowance for the China probe endpoints, held by one pass at a time.
    /// ChinaProbeFirewallScope implements it.
    /// </summary>
    public interface Firewall2
    {
        ApplyResult OpenScope(IReadOnlyList<ProbeEndpoint> endpoints);

        bool CloseScope();

        bool TryApplyRules(IReadOnlyList<ProbeEndpoint> endpoints);

        bool IsFirewallResident();
    }
}
