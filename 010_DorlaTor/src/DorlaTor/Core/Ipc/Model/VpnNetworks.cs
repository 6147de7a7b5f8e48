using System.Collections.Immutable;
using DorlaTor.Core.WebApiInterface;

namespace DorlaTor.Core.Ipc.Model;

/// <summary>
/// The networks the user may connect to.
/// </summary>
public class VpnNetworks : IVpnNetworks
{
    public ImmutableArray<Location> Networks { get; set; }

    public string AutomaticPublicNetworkId { get; set; }
}
