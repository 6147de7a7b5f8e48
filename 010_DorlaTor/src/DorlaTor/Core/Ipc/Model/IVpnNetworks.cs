using System.Collections.Immutable;
using DorlaTor.Core.WebApiInterface;

namespace DorlaTor.Core.Ipc.Model;

/// <summary>
/// The networks the user may connect to and the public network the automatic choice points at.
/// </summary>
public interface IVpnNetworks
{
    ImmutableArray<Location> Networks { get; }

    string AutomaticPublicNetworkId { get; }
}
