/*
 * Declares a VPN connection service that returns connection info by name, the VPN configuration,
 * its network interface and a label. Callers can subscribe to service state changes, and read or
 * replace a status callback that takes connection event arguments.
 */
using System;

#pragma warning disable 67

namespace VpnServiceContracts;

public interface IVpnConnectionService
{
    DorlaTor.Core.Ipc.Service.VpnConnectionInfo GetConnectionInfo(string name);

    void SubscribeStateChanged(global::System.EventHandler<global::VpnServiceContracts.ServiceStateEventArgs> handler);

    void UnsubscribeStateChanged(global::System.EventHandler<global::VpnServiceContracts.ServiceStateEventArgs> handler);

    DorlaTor.Core.Vpn.VPNConfigBase GetVpnConfig();

    global::System.Action<global::VpnServiceContracts.ConnectionEventArgs> GetStatusHandler();

    void SetStatusHandler(global::System.Action<global::VpnServiceContracts.ConnectionEventArgs> handler);

    global::System.Net.NetworkInformation.NetworkInterface GetNetworkInterface();

    string GetConnectionLabel();
}
