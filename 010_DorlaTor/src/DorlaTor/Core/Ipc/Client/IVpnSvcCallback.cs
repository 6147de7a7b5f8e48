using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Vpn;

namespace DorlaTor.Core.Ipc.Client;

/// <summary>
/// Callbacks of IVpnSvc.
/// </summary>
public interface IVpnSvcCallback
{
    void OnConnectionStateChanged(VpnConnectionInfo connectionInfo);

    void OnConnectionError(ConnectionErrorType connectionError);

    void OnVpnNetworksChanged(OnVpnNetworksChangedArgs args);

    void OnDeferredVpnNetworkRemoval(OnDeferredVpnNetworkRemovalArgs args);
}
