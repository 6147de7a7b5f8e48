namespace DorlaTor.Core.Ipc.Model;

/// <summary>
/// The networks the user may connect to.
/// </summary>
public class VpnNetworks
{

}
