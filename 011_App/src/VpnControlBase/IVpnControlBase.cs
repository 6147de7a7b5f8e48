namespace VpnControlBase
{
    /// <summary>
    /// The base control contract of a VPN connection: its configuration, its state-change and
    /// gateway-change subscriptions, its tunnel adapter and what the gateway reported.
    /// </summary>
    public interface IVpnControlBase : ConfigAccess.IVpnConfigProvider
    {
        void AddStateChanged(System.EventHandler<VpnEvents.VpnStateChangedEventArgs> handler);
        System.Action<NetworkEvents.IpAddressEventArgs> GetGatewayChanged();
        void SetGatewayChanged(System.Action<NetworkEvents.IpAddressEventArgs> value);
        DorlaTor.Core.INetworkAdapter GetVpnAdapter();
        string GetGatewayDns();
        string GetGatewayCountryCode();
        string GetGatewayPublicIp();
    }
}
