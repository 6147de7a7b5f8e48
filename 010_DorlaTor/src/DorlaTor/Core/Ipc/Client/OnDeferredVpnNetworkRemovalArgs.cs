namespace DorlaTor.Core.Ipc.Client;

/// <summary>
/// Sent when a network removal waits until the user disconnects from it.
/// </summary>
public class OnDeferredVpnNetworkRemovalArgs
{

}
