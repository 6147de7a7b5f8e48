/*
 * Holds one route as addresses, a netmask, an interface index, a network id and an enabled flag.
 * The three virtual route methods change nothing; each passes some of these values to an
 * INetworkChecker and returns its answer. Equality and hashing use address, gateway, interface
 * address, interface index and network id, so Netmask and IsEnabled never affect equality.
 */
using System;
using System.Net;
using NetworkChecks;

namespace NetworkRouting
{
    internal class RouteEntry
    {
        public IPAddress Address
        {
            get { return this.address; }
            set { this.address = value; }
        }

        public IPAddress Gateway
        {
            get { return this.gateway; }
            set { this.gateway = value; }
        }

        public IPAddress InterfaceAddress
        {
            get { return this.interfaceAddress; }
            set { this.interfaceAddress = value; }
        }

        public IPAddress Netmask
        {
            get { return this.netmask; }
            set { this.netmask = value; }
        }

        public int InterfaceIndex
        {
            get { return this.interfaceIndex; }
            set { this.interfaceIndex = value; }
        }

        public string NetworkId
        {
            get { return this.networkId; }
            set { this.networkId = value; }
        }

        public bool IsEnabled
        {
            get { return this.isEnabled; }
            set { this.isEnabled = value; }
        }

        /// <summary>
        /// Passes address, netmask, gateway and interface index to MatchesSubnet. RemoveRoute
        /// passes only the address, and UpdateRoute passes address, netmask and null, so each
        /// result depends only on those values.
        /// </summary>
        public virtual bool AddRoute(INetworkChecker a)
        {
            return a.MatchesSubnet(this.Address, this.Netmask, this.Gateway, this.InterfaceIndex);
        }
        public virtual bool RemoveRoute(INetworkChecker a)
        {
            return a.IsPrivateAddress(this.Address);
        }
        public virtual bool UpdateRoute(INetworkChecker a)
        {
            return a.IsInSameNetwork(this.Address, this.Netmask, null);
        }

        public override bool Equals(object a)
        {
            // The first test is reference identity, because RouteEntry defines no == operator. Any
            // other RouteEntry is compared field by field, and null or another type gives false.
            return a != null && this == a || (a is RouteEntry && this.EqualsCore((RouteEntry)a));
        }

        private bool EqualsCore(RouteEntry other)
        {
            // object.Equals makes two null addresses compare equal instead of throwing.
            return object.Equals(this.Address, other.Address) && object.Equals(this.Gateway, other.Gateway) && object.Equals(this.InterfaceAddress, other.InterfaceAddress) && this.InterfaceIndex == other.InterfaceIndex && this.NetworkId == other.NetworkId;
        }

        public override int GetHashCode()
        {
            HashCode hashCode = default(HashCode);
            hashCode.Add(this.Address);
            hashCode.Add(this.Gateway);
            hashCode.Add(this.InterfaceAddress);
            hashCode.Add(this.InterfaceIndex);
            hashCode.Add(this.NetworkId);
            return hashCode.ToHashCode();
        }

        /// <summary>
        /// The interface index goes inside the parentheses and the interface address follows them,
        /// so index 3 prints as Interface(3): followed by that address.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Addr: {0}, Gateway: {1}, Interface({2}): {3}, NetworkId: {4}", new object[]
            {
                this.Address,
                this.Gateway,
                this.InterfaceIndex,
                this.InterfaceAddress,
                this.NetworkId
            });
        }

        private IPAddress address;

        private IPAddress gateway;

        private IPAddress interfaceAddress;

        private IPAddress netmask;

        private int interfaceIndex;

        private string networkId;

        private bool isEnabled;
    }
}
