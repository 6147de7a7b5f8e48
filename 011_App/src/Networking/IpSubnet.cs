using System;
using System.Collections;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using DorlaTor.Core.Extensions;

namespace Networking
{
    public partial class IpSubnet
    {
        private readonly IPAddress address;
        private readonly byte prefixLength;

        private static readonly IpSubnet[] privateRangesV4 =
            ParseCidrs("10.0.0.0/8", "172.16.0.0/12", "169.254.0.0/16", "192.168.0.0/16");
        private static readonly IpSubnet[] privateRangesV6 =
            ParseCidrs("fc00::/7", "fe80::/10", "ff00::/8");

        public IPAddress Address() => address;
        public byte PrefixLength() => prefixLength;

        /// <summary>
        /// A null address fails when its AddressFamily is read, and a family other than IPv4 or
        /// IPv6 throws from GetMaxPrefixLength.
        /// </summary>
        public IpSubnet(IPAddress address, byte prefixLength)
        {
            if (prefixLength > GetMaxPrefixLength(address.AddressFamily))
                throw new ArgumentOutOfRangeException("CIDR");

            this.address = address;
            this.prefixLength = prefixLength;
        }

        /// <summary>
        /// A single address: the whole prefix length of its family.
        /// </summary>
        public IpSubnet(IPAddress address) : this(address, GetMaxPrefixLength(address.AddressFamily))
        {
        }

        /// <summary>
        /// Returns the shared array itself, so a caller that changes it changes what every later
        /// caller sees.
        /// </summary>
        public static IpSubnet[] PrivateRangesV4() => privateRangesV4;

        public static IpSubnet[] PrivateRangesV6() => privateRangesV6;

        private static IpSubnet[] ParseCidrs(params string[] input)
            => input.Select(ParseCidr).ToArray();

        internal static IpSubnet ParseCidr(string cidr)
        {
            if (TryParseCidr(cidr, out IpSubnet subnet))
                return subnet;

            throw new ArgumentException("Unexpected CIDR format. Expected: 192.168.0.1 or 192.168.0.1/24",
                "input");
        }

        internal static bool TryParseCidr(string cidr, out IpSubnet subnet)
        {
            subnet = null;
            string[] parts = cidr.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 1) // cidr is single IP address
            {
                if (IPAddress.TryParse(parts[0], out IPAddress singleAddress))
                {
                    subnet = new IpSubnet(singleAddress);
                    return true;
                }

                return false;
            }

            if (parts.Length != 2) // cidr is not CIDR
                return false;

            if (!IPAddress.TryParse(parts[0], out IPAddress subnetAddress))
                return false;

            // byte.TryParse fails above 255. A value above the maximum for the address family is
            // rejected as well, so this method returns false instead of the constructor throwing.
            if (!byte.TryParse(parts[1], out byte subnetPrefix)
                || subnetPrefix > GetMaxPrefixLength(subnetAddress.AddressFamily))
                return false;

            subnet = new IpSubnet(subnetAddress, subnetPrefix);
            return true;
        }

        protected bool IsEqualTo(IpSubnet other)
            => Address().Equals(other.Address()) && PrefixLength() == other.PrefixLength();

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact runtime type must match, so an instance of a derived type never equals a
            // base instance with the same data.
            return obj.GetType() == GetType() && IsEqualTo((IpSubnet)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Unchecked lets the multiply by 397 wrap instead of throwing on overflow.
                return ((Address() != null ? Address().GetHashCode() : 0) * 397)
                    ^ PrefixLength().GetHashCode();
            }
        }

        public static bool operator ==(IpSubnet left, IpSubnet right)
        {
            // The static object.Equals returns true when both are null, false when only one is
            // null, and otherwise calls the Equals override.
            return Equals(left, right);
        }

        public static bool operator !=(IpSubnet left, IpSubnet right)
        {
            return !Equals(left, right);
        }

        /// <summary>
        /// Check whether this ip subnet contains given address.
        /// </summary>
        public bool Contains(IPAddress candidate)
        {
            // A family mismatch is never a match, so an IPv4 candidate is never inside an IPv6
            // subnet.
            if (candidate.AddressFamily != Address().AddressFamily)
                return false;

            if (candidate.AddressFamily == AddressFamily.InterNetwork)
            {
                uint subnetValue = BitConverter.ToUInt32(Address().GetAddressBytes().Reverse().ToArray(), 0);
                uint candidateValue = BitConverter.ToUInt32(candidate.GetAddressBytes().Reverse().ToArray(), 0);
                uint mask = PrefixLength() == 0 ? 0u : 0xffffffff << (32 - PrefixLength());

                return (subnetValue & mask) == (candidateValue & mask);
            }

            if (candidate.AddressFamily == AddressFamily.InterNetworkV6)
            {
                // BitArray stores the low bit of each byte first, while prefix bits count from the
                // high bit.
                BitArray subnetBits = new BitArray(Address().GetAddressBytes());
                BitArray candidateBits = new BitArray(candidate.GetAddressBytes());

                if (subnetBits.Length != candidateBits.Length)
                    throw new ArgumentException("Length of IP Address and Subnet Mask do not match.");

                for (int bit = 0; bit < PrefixLength(); bit++)
                {
                    // Maps prefix bit to BitArray index. Bit 0 maps to index 7, and bit 9 maps to
                    // index 14, which is the second-highest bit of byte 1.
                    int index = (bit & ~7) | (7 - (bit & 7));
                    if (candidateBits[index] != subnetBits[index])
                        return false;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Convert address family to max CIDR range (i.e. InterNetwork -> 32).
        /// </summary>
        private static byte GetMaxPrefixLength(AddressFamily family)
        {
            // Any other family throws, which is how the constructors reject addresses that are
            // neither IPv4 nor IPv6.
            if (!family.IsAnyOf(AddressFamily.InterNetwork, AddressFamily.InterNetworkV6))
                throw new ArgumentException("addrFam", $"Unexpected address family: {family}");

            return family == AddressFamily.InterNetwork ? (byte)32 : (byte)128;
        }
    }
}
