using System;
using System.Net;
using DorlaTor.Service.NetworkFiltering;

namespace NetworkFilterRules
{
    /// <summary>
    /// Represents UDP Redirection (Remote Address Translation) entity
    /// </summary>
    public class UdpRedirectRule : ILabeled
    {
        /// <summary>
        /// Null means any source address, which ToString shows as "Any" and which equals only
        /// another null source.
        /// </summary>
        private IPAddress sourceAddress;

        /// <summary>
        /// Held as short, so ports above 32767 are stored and printed as negative values; for
        /// example, 50000 is stored as -15536.
        /// </summary>
        private short sourcePort;

        /// <summary>
        /// The target is fixed at construction and never null, so GetAddressFamily can always read
        /// its family.
        /// </summary>
        private readonly IPAddress targetAddress;

        private readonly short targetPort;

        private string groupName; // GroupName

        /// <summary>
        /// Constructor Udp remote Address translation
        /// </summary>
        /// <param name="remoteAddressTo">Target remote Address</param>
        /// <param name="remotePortTo">Target remote Port</param>
        public UdpRedirectRule(IPAddress remoteAddressTo, short remotePortTo)
        {
            // Throwing here keeps the non-null target rule that GetAddressFamily and ToString rely
            // on.
            targetAddress = remoteAddressTo ?? throw new ArgumentNullException(nameof(remoteAddressTo));
            targetPort = remotePortTo;
        }

        /// <summary>
        /// Address family for Udp Translation
        /// </summary>
        public NfAddressFamily GetAddressFamily() => (NfAddressFamily) GetTargetAddress().AddressFamily;

        /// <summary>
        /// Source remote address. Use null as any address.
        /// </summary>
        public IPAddress GetSourceAddress() => sourceAddress;

        /// <summary>
        /// Sets the source remote address. Use null as any address.
        /// </summary>
        public void SetSourceAddress(IPAddress value) => sourceAddress = value;

        /// <summary>
        /// Source remote port
        /// </summary>
        public short GetSourcePort() => sourcePort;

        /// <summary>
        /// Sets the source remote port
        /// </summary>
        public void SetSourcePort(short value) => sourcePort = value;

        /// <summary>
        /// Target remote address
        /// </summary>
        public IPAddress GetTargetAddress() => targetAddress;

        /// <summary>
        /// Target remote port
        /// </summary>
        public short GetTargetPort() => targetPort;

        /// <summary>
        /// Network level rule group name
        /// </summary>
        public string GetGroupName() => groupName;

        /// <summary>
        /// Sets the network level rule group name
        /// </summary>
        public void SetGroupName(string value) => groupName = value;

        /// <summary>
        /// Two rules match when source address, source port, group name and address family are all
        /// equal.
        /// </summary>
        private bool IsSameRule(UdpRedirectRule rat)
        {
            // The group names are compared by ordinal string equality, and two null names count as
            // equal.
            return AddressesEqual(GetSourceAddress(), rat.GetSourceAddress()) &&
                   GetSourcePort() == rat.GetSourcePort() &&
                   string.Equals(GetGroupName(), rat.GetGroupName()) &&
                   GetAddressFamily() == rat.GetAddressFamily();
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // An exact type check, so an instance of a derived class never equals an instance of
            // this base class.
            if (obj.GetType() != GetType()) return false;

            return IsSameRule((UdpRedirectRule) obj);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            unchecked
            {
                const int hashFactor = 23;
                int hash = (17 * hashFactor + GetGroupName()?.GetHashCode()) ?? 0;
                hash = hash * hashFactor + (int) GetAddressFamily();
                hash = hash * hashFactor + (GetSourceAddress()?.GetHashCode() ?? 0);
                return hash * hashFactor + GetSourcePort();
            }
        }

        /// <summary>
        /// Equality operator
        /// </summary>
        /// <param name="rat1">Remote address translation rule 1</param>
        /// <param name="rat2">Remote address translation rule 2</param>
        /// <returns>True if rules are equal</returns>
        public static bool operator ==(UdpRedirectRule rat1, UdpRedirectRule rat2)
        {
            // The static object.Equals returns true when both are null, false when only one is
            // null, and otherwise calls the override.
            return Equals(rat1, rat2);
        }

        /// <summary>
        /// Non-equality operator
        /// </summary>
        /// <param name="rat1">Remote address translation rule 1</param>
        /// <param name="rat2">Remote address translation rule 2</param>
        /// <returns>True if rules are not equal</returns>
        public static bool operator !=(UdpRedirectRule rat1, UdpRedirectRule rat2)
        {
            return !Equals(rat1, rat2);
        }

        private bool AddressesEqual(IPAddress ipa, IPAddress ipb)
        {
            // This reference check also covers both being null, meaning two "any address" sources
            // match.
            if (ipa == ipb) return true;

            if (ipa == null) return false;
            if (ipb == null) return false;

            // IPAddress.Equals compares by value, so two separately parsed equal addresses match.
            return ipa.Equals(ipb);
        }

        /// <inheritdoc />
        public override string ToString()
        {
            // "Any" is the text used when the family value has no name to format.
            string family = RuleFormatter.GetEnumName<NfAddressFamily>(this, GetAddressFamily(), "Any");

            string sourceRemoteStr = GetSourceAddress()?.ToString() ?? "Any";

            return $"({GetGroupName() ?? "no group"}) udp Redirect " +
                   $"sourceRemoteAddress:{sourceRemoteStr}:{GetSourcePort()} " +
                   $"targetRemoteAddress:{GetTargetAddress()}:" +
                   $"{GetTargetPort()} addrFam:{family}";
        }
    }
}
