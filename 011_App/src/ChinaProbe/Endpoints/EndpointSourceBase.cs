using System.Collections.Generic;
using ProbeEndpoints;

namespace EndpointSources
{
    /// <summary>
    /// Supplies the endpoints the China probe may reach.
    /// </summary>
    public interface EndpointSourceBase
    {
        IReadOnlyList<ProbeEndpoint> GetEndpoints();
    }
}
