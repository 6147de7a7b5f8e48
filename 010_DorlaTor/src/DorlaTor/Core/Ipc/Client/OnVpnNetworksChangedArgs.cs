using System.Collections.Generic;
using DorlaTor.Core.WebApiInterface;

namespace DorlaTor.Core.Ipc.Client;

/// <summary>
/// Sent when the list of networks changes: which networks left it, which stay (in their current
/// form), which are new, and which one the automatic choice now stands for.
/// </summary>
public class OnVpnNetworksChangedArgs
{
    public HashSet<string> locationIdsToDelete { get; set; } = new HashSet<string>();

    /// <summary>The networks that stay in the list, by id.</summary>
    public Dictionary<string, Location> updatedOrUnchanged { get; set; } = new Dictionary<string, Location>();

    public List<Location> locationsToAdd { get; set; } = new List<Location>();

    public string newAutomaticLocationId { get; set; }
}
