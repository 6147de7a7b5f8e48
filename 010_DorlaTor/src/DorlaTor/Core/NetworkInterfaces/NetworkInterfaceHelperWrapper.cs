using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace DorlaTor.Core
{
    /// <summary>INetworkInterfaceHelper that hands every call to the static NetworkInterfaceHelper.</summary>
    public class NetworkInterfaceHelperWrapper : INetworkInterfaceHelper
    {
        public INetworkAdapter[] GetAllInterfaces() => NetworkInterfaceHelper.GetAllInterfaces();

        public INetworkAdapter GetDefaultNetworkAdapter() => NetworkInterfaceHelper.GetDefaultNetworkAdapter();

        public INetworkAdapter GetInterfaceByIndex(int ipv4Index) => NetworkInterfaceHelper.GetInterfaceByIndex(ipv4Index);

        public INetworkAdapter GetInterfaceByIndexFresh(int ipv4Index) => NetworkInterfaceHelper.GetInterfaceByIndexFresh(ipv4Index);

        public INetworkAdapter GetBestInterfaceForAddress(IPAddress address, bool useCache) => NetworkInterfaceHelper.GetBestInterfaceForAddress(address, useCache);

        public IPAddress GetIpv4Address(INetworkAdapter adapter) => NetworkInterfaceHelper.GetIpv4Address(adapter);

        public List<IPAddress> GetGatewayAddresses(INetworkAdapter adapter, AddressFamily addressFamily) => NetworkInterfaceHelper.GetGatewayAddresses(adapter, addressFamily);

        public (IPAddress adapterIp, IPAddress gatewayIp, int adapterIndex, string adapterId) GetDefaultAdapterInformation() => NetworkInterfaceHelper.GetDefaultAdapterInformation();

        public (IPAddress gatewayIp, IPAddress adapterIp) GetAdapterInformation(INetworkAdapter adapter) => NetworkInterfaceHelper.GetAdapterInformation(adapter);

        public IPAddress NetmaskValueToIPAddress(int prefixLength) => NetworkInterfaceHelper.NetmaskValueToIPAddress(prefixLength);

        public void SetInterfaceMetric(string interfaceName, uint metric) => NetworkInterfaceHelper.SetInterfaceMetric(interfaceName, metric);

        public string[] GetDnsSuffixSearchOrder() => NetworkInterfaceHelper.GetDnsSuffixSearchOrder();

        public void SetDnsSuffixSearchOrder(string[] suffixes) => NetworkInterfaceHelper.SetDnsSuffixSearchOrder(suffixes);

        public bool SetAdapterDnsServers(Guid interfaceId, string[] servers) => NetworkInterfaceHelper.SetAdapterDnsServers(interfaceId, servers);

        public bool ClearAdapterDnsServers(Guid interfaceId) => NetworkInterfaceHelper.ClearAdapterDnsServers(interfaceId);
    }
}
