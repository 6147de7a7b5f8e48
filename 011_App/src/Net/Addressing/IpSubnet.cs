using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using DorlaTor.Core.Extensions;

namespace Net.Addressing
{
	public partial class IpSubnet
	{
		private readonly IPAddress _address;

		private readonly byte _prefixLength;

		private static readonly IpSubnet[] PrivateRanges;

		private static readonly IpSubnet[] Ipv6PrivateRanges;

		public IPAddress GetAddress()
		{
			return _address;
		}

		public byte GetPrefixLength()
		{
			return _prefixLength;
		}

		public IpSubnet(IPAddress address, byte prefixLength)
		{
			// GetMaxPrefixLength throws for any family other than IPv4 or IPv6, so such addresses
			// never reach the fields.
			if (prefixLength > GetMaxPrefixLength(address.AddressFamily))
			{
				throw new ArgumentOutOfRangeException("CIDR");
			}
			_address = address;
			_prefixLength = prefixLength;
		}

		public static IpSubnet[] GetPrivateRanges()
		{
			return PrivateRanges;
		}

		public static IpSubnet[] GetIpv6PrivateRanges()
		{
			return Ipv6PrivateRanges;
		}

		private static IpSubnet[] ParseAll(params string[] input)
		{
			return input.Select(Parse).ToArray();
		}

		internal static IpSubnet Parse(string input)
		{
			IpSubnet subnet;
			if (TryParse(input, out subnet))
			{
				return subnet;
			}
			throw new ArgumentException("Unexpected CIDR format. Expected: 192.168.0.1 or 192.168.0.1/24", "input");
		}

		internal static bool TryParse(string input, out IpSubnet subnet)
		{
			subnet = null;
			string[] parts = input.Split(new char[1]
			{
				'/'
			}, StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length == 1)
			{
				IPAddress singleAddress;
				if (IPAddress.TryParse(parts[0], out singleAddress))
				{
					subnet = new IpSubnet(singleAddress);
					return true;
				}
				return false;
			}
			if (parts.Length != 2)
			{
				return false;
			}
			IPAddress address;
			if (!IPAddress.TryParse(parts[0], out address))
			{
				return false;
			}
			byte prefixLength;
			// A prefix that does not fit in a byte, such as "300", or that exceeds the family
			// limit, such as /33 on IPv4, returns false instead of throwing.
			if (!byte.TryParse(parts[1], out prefixLength) || prefixLength > GetMaxPrefixLength(address.AddressFamily))
			{
				return false;
			}
			subnet = new IpSubnet(address, prefixLength);
			return true;
		}

		protected bool EqualsCore(IpSubnet other)
		{
			return GetAddress().Equals(other.GetAddress()) && GetPrefixLength() == other.GetPrefixLength();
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
			// This requires an exact type match, so a derived instance never equals a base
			// IpSubnet, even with the same address and prefix.
			if (obj.GetType() != GetType())
			{
				return false;
			}
			return EqualsCore((IpSubnet)obj);
		}

		public override int GetHashCode()
		{
			return ((GetAddress() != null) ? GetAddress().GetHashCode() : 0) * 397 ^ GetPrefixLength().GetHashCode();
		}

		public static bool operator ==(IpSubnet left, IpSubnet right)
		{
			return object.Equals(left, right);
		}

		public static bool operator !=(IpSubnet left, IpSubnet right)
		{
			return !object.Equals(left, right);
		}

		public bool Contains(IPAddress address)
		{
			if (address.AddressFamily != GetAddress().AddressFamily)
			{
				return false;
			}
			switch (address.AddressFamily)
			{
			case AddressFamily.InterNetwork:
			{
				uint value = BitConverter.ToUInt32(GetAddress().GetAddressBytes().Reverse().ToArray());
				uint num4 = BitConverter.ToUInt32(address.GetAddressBytes().Reverse().ToArray());
				// Prefix 0 is special-cased because C# masks a uint shift count to five bits, so a
				// shift by 32 would leave all ones instead of zero; prefix 24 gives 0xFFFFFF00.
				uint num5 = GetPrefixLength() == 0 ? 0u : uint.MaxValue << 32 - GetPrefixLength();
				return (value & num5) == (num4 & num5);
			}
			case AddressFamily.InterNetworkV6:
			{
				byte[] addressBytes = GetAddress().GetAddressBytes();
				byte[] addressBytes2 = address.GetAddressBytes();
				System.Collections.BitArray bitArray = new System.Collections.BitArray(addressBytes);
				System.Collections.BitArray bitArray2 = new System.Collections.BitArray(addressBytes2);
				if (bitArray.Length != bitArray2.Length)
				{
					throw new ArgumentException("Length of IP Address and Subnet Mask do not match.");
				}
				for (int i = 0; i < GetPrefixLength(); i++)
				{
					// BitArray numbers bits from the least significant bit of each byte, so this
					// maps prefix bit i to most-significant-first order: i = 0 gives index 7, and
					// i = 9 gives index 14.
					int bit = i / 8 * 8 + 7 - i % 8;
					if (bitArray2[bit] != bitArray[bit])
					{
						return false;
					}
				}
				return true;
			}
			default:
				return false;
			}
		}

		private static byte GetMaxPrefixLength(AddressFamily addressFamily)
		{
			if (!addressFamily.IsAnyOf(AddressFamily.InterNetwork, AddressFamily.InterNetworkV6))
			{
				throw new ArgumentException("addrFam", $"Unexpected address family: {addressFamily}");
			}
			if (addressFamily != AddressFamily.InterNetwork)
			{
				return 128;
			}
			return 32;
		}

		static IpSubnet()
		{
			PrivateRanges = ParseAll("10.0.0.0/8", "172.16.0.0/12", "169.254.0.0/16", "192.168.0.0/16");
			Ipv6PrivateRanges = ParseAll("fc00::/7", "fe80::/10", "ff00::/8");
		}
	}
}
