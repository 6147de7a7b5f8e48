using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace DorlaTor.Core
{
    /// <summary>NetworkInterfaceHelper as a service, so the agent's classes can be given another one.</summary>
    public interface INetworkInterfaceHelper
    {
        INetworkAdapter[] GetAllInterfaces();

        INetworkAdapter GetDefaultNetworkAdapter();

        INetworkAdapter GetInterfaceByIndex(int ipv4Index);

        INetworkAdapter GetInterfaceByIndexFresh(int ipv4Index);

        INetworkAdapter GetBestInterfaceForAddress(IPAddress address, bool useCache);

        IPAddress GetIpv4Address(INetworkAdapter adapter);

        List<IPAddress> GetGatewayAddresses(INetworkAdapter adapter, AddressFamily addressFamily);

        (IPAddress adapterIp, IPAddress gatewayIp, int adapterIndex, string adapterId) GetDefaultAdapterInformation();

        (IPAddress gatewayIp, IPAddress adapterIp) GetAdapterInformation(INetworkAdapter adapter);

        IPAddress NetmaskValueToIPAddress(int prefixLength);

        void SetInterfaceMetric(string interfaceName, uint metric);

        string[] GetDnsSuffixSearchOrder();

        void SetDnsSuffixSearchOrder(string[] suffixes);

        bool SetAdapterDnsServers(Guid interfaceId, string[] servers);

        bool ClearAdapterDnsServers(Guid interfaceId);
    }
}
