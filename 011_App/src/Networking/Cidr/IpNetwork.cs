/*
 * Models a CIDR block as an address plus prefix length, for IPv4 or IPv6 only, parses it from text
 * and tests whether an address lies inside it. The constructors check the prefix against
 * MaxPrefixLength, and TryParse checks it first so bad text yields false rather than an exception.
 * The two static range tables are parsed when the type initializes, so an entry that fails to
 * parse makes the type initializer throw. Equality and == compare address and prefix as values.
 */
using System.Linq;
using System.Net;
using DorlaTor.Core.Extensions;

namespace Networking.Cidr
{
    public partial class IpNetwork
    {
        private readonly IPAddress address;
        private readonly byte prefixLength;

        // https://en.wikipedia.org/wiki/Reserved_IP_addresses
        private static readonly IpNetwork[] privateRanges = ParseAll(
            "10.0.0.0/8",
            "172.16.0.0/12",
            "169.254.0.0/16",
            "192.168.0.0/16"
        );
        /// <summary>
        /// Because Contains returns false across families, an IPv4 address never matches these
        /// ranges, nor an IPv6 address the IPv4 ones.
        /// </summary>
        private static readonly IpNetwork[] privateRangesV6 = ParseAll(
            "fc00::/7",
            "fe80::/10",
            "ff00::/8"
        );

        public IPAddress Address
        {
            get
            {
                return address;
            }
        }

        public byte PrefixLength
        {
            get
            {
                return prefixLength;
            }
        }

        public IpNetwork(IPAddress address, byte prefixLength)
        {
            // For example, 33 with an IPv4 address throws here; a null address throws when its
            // family is read.
            if (prefixLength > MaxPrefixLength(address.AddressFamily))
            {
                throw new System.ArgumentOutOfRangeException("CIDR");
            }
            this.address = address;
            this.prefixLength = prefixLength;
        }

        /// <summary>
        /// A single address: the whole prefix length of its family.
        /// </summary>
        public IpNetwork(IPAddress address) : this(address, MaxPrefixLength(address.AddressFamily))
        {
        }

        public static IpNetwork[] PrivateRanges
        {
            get
            {
                return privateRanges;
            }
        }

        public static IpNetwork[] PrivateRangesV6
        {
            get
            {
                return privateRangesV6;
            }
        }

        private static IpNetwork[] ParseAll(params string[] input)
        {
            return input.Select(Parse).ToArray();
        }

        internal static IpNetwork Parse(string input)
        {
            IpNetwork network;
            if (TryParse(input, out network))
            {
                return network;
            }
            throw new System.ArgumentException("Unexpected CIDR format. Expected: 192.168.0.1 or 192.168.0.1/24", "input");
        }

        internal static bool TryParse(string input, out IpNetwork network)
        {
            network = null;

            var splitCidr = input.Split(new[] { '/' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (splitCidr.Length == 1)
            {
                if (IPAddress.TryParse(splitCidr[0], out IPAddress theAddress))
                {
                    network = new IpNetwork(theAddress);
                    return true;
                }
                return false;
            }
            else if (splitCidr.Length != 2)
            {
                return false;
            }

            IPAddress ip;
            byte snm;
            if (!IPAddress.TryParse(splitCidr[0], out ip))
            {
                return false;
            }
            // byte.TryParse accepts up to 255. A prefix such as 40 on IPv4 is rejected here by the
            // family limit, so the constructor is not reached and false is returned.
            if (!byte.TryParse(splitCidr[1], out snm) || snm > MaxPrefixLength(ip.AddressFamily))
            {
                return false;
            }
            network = new IpNetwork(ip, snm);
            return true;
        }

        protected bool EqualsNetwork(IpNetwork other)
        {
            return Address.Equals(other.Address) && PrefixLength == other.PrefixLength;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (this == obj)
            {
                return true;
            }
            if (obj.GetType() != GetType())
            {
                return false;
            }
            return EqualsNetwork((IpNetwork)obj);
        }

        public override int GetHashCode()
        {
            // The address hash is multiplied by 397 and XORed with the prefix; both are the fields
            // Equals compares, so equal networks hash equally.
            return (Address != null ? Address.GetHashCode() : 0) * 397 ^ PrefixLength.GetHashCode();
        }

        public static bool operator ==(IpNetwork left, IpNetwork right)
        {
            // object.Equals returns true for two nulls and false for one null before calling the
            // virtual Equals, so comparing with null never throws.
            return object.Equals(left, right);
        }

        public static bool operator !=(IpNetwork left, IpNetwork right)
        {
            return !object.Equals(left, right);
        }

        public bool Contains(IPAddress address)
        {
            if (address.AddressFamily != Address.AddressFamily)
            {
                return false;
            }
            if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                // GetAddressBytes is in network order; reversing lets BitConverter on a
                // little-endian host read the first octet as the top byte. Here ip holds the
                // network's address and subnet the tested one.
                var ip = System.BitConverter.ToUInt32(Address.GetAddressBytes().Reverse().ToArray(), 0);
                var subnet = System.BitConverter.ToUInt32(address.GetAddressBytes().Reverse().ToArray(), 0);
                var mask = PrefixLength == 0 ? 0U : uint.MaxValue << (32 - PrefixLength);
                return (ip & mask) == (subnet & mask);
            }
            if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            {
                // BitArray numbers each byte's bits from least significant, so network-order bit i
                // sits at index i/8*8 + 7 - i%8; bit 0 is index 7, bit 9 index 14.
                var networkBits = new System.Collections.BitArray(Address.GetAddressBytes());
                var addressBits = new System.Collections.BitArray(address.GetAddressBytes());

                if (networkBits.Length != addressBits.Length)
                {
                    throw new System.ArgumentException("Length of IP Address and Subnet Mask do not match.");
                }

                // Only the first PrefixLength bits are compared; a prefix of 0 skips the loop and
                // matches every IPv6 address.
                for (var i = 0; i < PrefixLength; i++)
                {
                    var bit = i / 8 * 8 + (7 - i % 8);
                    if (addressBits[bit] != networkBits[bit])
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns 32 for IPv4 and 128 for IPv6; every other family throws ArgumentException, so
        /// the constructors accept only those two.
        /// </summary>
        private static byte MaxPrefixLength(System.Net.Sockets.AddressFamily addressFamily)
        {
            if (!addressFamily.IsAnyOf(
                    System.Net.Sockets.AddressFamily.InterNetwork,
                    System.Net.Sockets.AddressFamily.InterNetworkV6
                )
            )
            {
                throw new System.ArgumentException("addrFam", $"Unexpected address family: {addressFamily}");
            }

            return (byte)(addressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 32 : 128);
        }
    }
}
