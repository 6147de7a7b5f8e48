using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace DorlaTor.Core
{
    /// <summary>INetworkAdapter read once from a .NET NetworkInterface.</summary>
    internal class NetworkAdapter : INetworkAdapter
    {
        public NetworkAdapter(NetworkInterface networkInterface)
        {
            Id = networkInterface.Id;
            Name = networkInterface.Name;
            Description = networkInterface.Description;
            OperationalStatus = networkInterface.OperationalStatus;
            InterfaceType = networkInterface.NetworkInterfaceType;
            PhysicalAddress = networkInterface.GetPhysicalAddress();

            IPInterfaceProperties properties = networkInterface.GetIPProperties();
            Ipv4Index = networkInterface.Supports(NetworkInterfaceComponent.IPv4) ? properties.GetIPv4Properties()?.Index ?? -1 : -1;
            UnicastAddresses = properties.UnicastAddresses
                .Select(a => new UnicastAdapterAddress(a.Address, a.Address.AddressFamily == AddressFamily.InterNetwork ? a.IPv4Mask : null, a.PrefixLength))
                .ToList();
            GatewayAddresses = properties.GatewayAddresses.Select(g => g.Address).ToList();
            DnsAddresses = properties.DnsAddresses.ToList();
        }

        public string Id { get; }

        public string Name { get; }

        public string Description { get; }

        public OperationalStatus OperationalStatus { get; }

        public NetworkInterfaceType InterfaceType { get; }

        public PhysicalAddress PhysicalAddress { get; }

        public int Ipv4Index { get; }

        public IReadOnlyList<UnicastAdapterAddress> UnicastAddresses { get; }

        public IReadOnlyList<IPAddress> GatewayAddresses { get; }

        public IReadOnlyList<IPAddress> DnsAddresses { get; }
    }
}
