using System;
using DorlaTor.Core.Vpn;

namespace VpnServiceContracts
{
    /// <summary>
    /// A state change of the VPN connection, as VpnServiceContracts.IVpnConnectionService hands it
    /// to the handlers given to SubscribeStateChanged.
    /// </summary>
    public class ServiceStateEventArgs : EventArgs
    {
        public VPNConnectionState CurrentVpnState { get; init; }
    }
}
