namespace DorlaTor.Core.Ipc.Client;

/// <summary>
/// Sent when the list of networks changes.
/// </summary>
public class OnVpnNetworksChangedArgs
{

}
