namespace DorlaTor.Core.Ipc.Client;

/// <summary>
/// Sent when a network removal waits until the user disconnects from it.
/// </summary>
public class OnDeferredVpnNetworkRemovalArgs
{
    public string networkId { get; set; }

    public string networkName { get; set; }
}
