/*
 * Holds one network route's addresses, interface index, network ID and enabled flag behind get/set
 * pairs. The Accept methods pass selected fields to a RouteVisitor and return the visitor's
 * answer. Value equality and hashing cover only the address, gateway, interface address, interface
 * index and network ID.
 */
using System;
using System.Net;

namespace NetworkRouting
{
    internal class RawRouteEntity
    {
        private IPAddress address;
        private IPAddress gateway;
        private IPAddress interfaceAddress;
        private IPAddress netmask;
        private int interfaceIndex;
        private string networkId;
        private bool isEnabled;

        public IPAddress GetAddress() { return address; }
        public void SetAddress(IPAddress value) { address = value; }

        public IPAddress GetGateway() { return gateway; }
        public void SetGateway(IPAddress value) { gateway = value; }

        public IPAddress GetInterfaceAddress() { return interfaceAddress; }
        public void SetInterfaceAddress(IPAddress value) { interfaceAddress = value; }

        public IPAddress GetNetmask() { return netmask; }
        public void SetNetmask(IPAddress value) { netmask = value; }

        public int GetInterfaceIndex() { return interfaceIndex; }
        public void SetInterfaceIndex(int value) { interfaceIndex = value; }

        public string GetNetworkId() { return networkId; }
        public void SetNetworkId(string value) { networkId = value; }

        public bool GetIsEnabled() { return isEnabled; }
        public void SetIsEnabled(bool value) { isEnabled = value; }

        /// <summary>
        /// Passes the address, netmask, gateway and interface index to the visitor; overriding
        /// classes can change what is passed.
        /// </summary>
        public virtual bool AcceptFull(RouteVisitor visitor)
        {
            return visitor.F4gmPylTAqk(GetAddress(), GetNetmask(), GetGateway(), GetInterfaceIndex());
        }

        public virtual bool AcceptAddress(RouteVisitor visitor)
        {
            return visitor.Cp9mPf7RKSX(GetAddress());
        }

        public virtual bool AcceptRoute(RouteVisitor visitor)
        {
            // The third argument is always a null int?.
            return visitor.WgQmP7MCGti(GetAddress(), GetNetmask(), default(int?));
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // Any object that is not a RawRouteEntity compares unequal.
            return obj is RawRouteEntity other && IsEqual(other);
        }

        private bool IsEqual(RawRouteEntity other)
        {
            // Netmask and the enabled flag are not compared, so two routes that differ only in
            // those fields are equal.
            return object.Equals(GetAddress(), other.GetAddress())
                && object.Equals(GetGateway(), other.GetGateway())
                && object.Equals(GetInterfaceAddress(), other.GetInterfaceAddress())
                && GetInterfaceIndex() == other.GetInterfaceIndex()
                && GetNetworkId() == other.GetNetworkId();
        }

        public override int GetHashCode()
        {
            // The hash uses exactly the fields IsEqual compares, so equal entities always produce
            // equal hashes.
            var hash = default(HashCode);
            hash.Add(GetAddress());
            hash.Add(GetGateway());
            hash.Add(GetInterfaceAddress());
            hash.Add(GetInterfaceIndex());
            hash.Add(GetNetworkId());
            return hash.ToHashCode();
        }

        public override string ToString()
        {
            return $"Addr: {GetAddress()}, Gateway: {GetGateway()}, Interface({GetInterfaceIndex()}): {GetInterfaceAddress()}, NetworkId: {GetNetworkId()}";
        }
    }
}
