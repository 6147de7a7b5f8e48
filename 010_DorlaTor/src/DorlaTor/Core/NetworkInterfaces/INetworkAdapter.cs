using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

namespace DorlaTor.Core
{
    /// <summary>A snapshot of one network adapter and its IP configuration.</summary>
    public interface INetworkAdapter
    {
        /// <summary>The adapter's GUID in braces, as Windows names it.</summary>
        string Id { get; }

        string Name { get; }

        string Description { get; }

        OperationalStatus OperationalStatus { get; }

        NetworkInterfaceType InterfaceType { get; }

        PhysicalAddress PhysicalAddress { get; }

        /// <summary>The IPv4 interface index, -1 when the adapter has no IPv4.</summary>
        int Ipv4Index { get; }

        IReadOnlyList<UnicastAdapterAddress> UnicastAddresses { get; }

        IReadOnlyList<IPAddress> GatewayAddresses { get; }

        IReadOnlyList<IPAddress> DnsAddresses { get; }
    }
}
