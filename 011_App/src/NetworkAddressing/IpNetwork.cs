/*
 * Represents an IPv4 or IPv6 network as an address plus a prefix length, parses it from "address"
 * or "address/prefix" text, and tests whether an address falls inside it. Parse wraps TryParseCidr
 * and throws on failure, and the static constructor uses it through ParseAll to build the fixed
 * range tables that the two getters return. Prefix lengths are checked against the family maximum
 * both while parsing and in the constructor.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using DorlaTor.Core.Extensions;

namespace NetworkAddressing
{
	public partial class IpNetwork
	{
		private readonly IPAddress _address;

		private readonly byte _prefixLength;

		private static readonly IpNetwork[] PrivateRanges;

		private static readonly IpNetwork[] PrivateRangesIpv6;

		public IPAddress GetAddress()
		{
			return _address;
		}

		public byte GetPrefixLength()
		{
			return _prefixLength;
		}

		public IpNetwork(IPAddress ipAddress, byte cidr)
		{
			// Validation happens before any field is set: a family other than IPv4 or IPv6 makes
			// GetMaxPrefixLength throw, and a prefix above 32 or 128 throws here.
			if (cidr > GetMaxPrefixLength(ipAddress.AddressFamily))
			{
				throw new ArgumentOutOfRangeException("CIDR");
			}
			_address = ipAddress;
			_prefixLength = cidr;
		}

		public static IpNetwork[] GetPrivateRanges()
		{
			return PrivateRanges;
		}

		public static IpNetwork[] GetPrivateRangesIpv6()
		{
			return PrivateRangesIpv6;
		}

		private static IpNetwork[] ParseAll(params string[] input)
		{
			return input.Select((string subnet) => Parse(subnet)).ToArray();
		}

		internal static IpNetwork Parse(string input)
		{
			IpNetwork result;
			if (TryParseCidr(input, out result))
			{
				return result;
			}
			throw new ArgumentException("Unexpected CIDR format. Expected: 192.168.0.1 or 192.168.0.1/24", "input");
		}

		internal static bool TryParseCidr(string input, out IpNetwork output)
		{
			output = null;
			string[] array = input.Split(new char[1] { '/' }, StringSplitOptions.RemoveEmptyEntries);
			if (array.Length == 1)
			{
				if (IPAddress.TryParse(array[0], out var address))
				{
					output = new IpNetwork(address);
					return true;
				}
				return false;
			}
			if (array.Length != 2)
			{
				return false;
			}
			if (!IPAddress.TryParse(array[0], out var address2))
			{
				return false;
			}
			// byte.TryParse rejects values above 255. Values above the family's maximum are
			// rejected too, so they never reach the constructor, which would throw.
			if (!byte.TryParse(array[1], out var result) || result > GetMaxPrefixLength(address2.AddressFamily))
			{
				return false;
			}
			output = new IpNetwork(address2, result);
			return true;
		}

		protected bool IsEqualTo(IpNetwork other)
		{
			return GetAddress().Equals(other.GetAddress()) && GetPrefixLength() == other.GetPrefixLength();
		}

		public override bool Equals(object obj)
		{
			if (obj != null)
			{
				if ((object)this != obj)
				{
					// The runtime types must match exactly, so an instance of a derived type never
					// equals a base instance, even with the same address and prefix.
					if (!(obj.GetType() != GetType()))
					{
						return IsEqualTo((IpNetwork)obj);
					}
					return false;
				}
				return true;
			}
			return false;
		}

		public override int GetHashCode()
		{
			return ((GetAddress() != null) ? GetAddress().GetHashCode() : 0) * 397
				^ GetPrefixLength().GetHashCode();
		}

		public static bool operator ==(IpNetwork left, IpNetwork right)
		{
			return object.Equals(left, right);
		}

		public static bool operator !=(IpNetwork left, IpNetwork right)
		{
			return !object.Equals(left, right);
		}

		public bool Contains(IPAddress address)
		{
			if (address.AddressFamily != GetAddress().AddressFamily)
			{
				return false;
			}
			if (address.AddressFamily == AddressFamily.InterNetwork)
			{
				uint num = BitConverter.ToUInt32(GetAddress().GetAddressBytes().Reverse().ToArray(), 0);
				uint num2 = BitConverter.ToUInt32(address.GetAddressBytes().Reverse().ToArray(), 0);
				uint num3 = (GetPrefixLength() == 0) ? 0u : (uint.MaxValue << 32 - GetPrefixLength());
				return (num & num3) == (num2 & num3);
			}
			if (address.AddressFamily == AddressFamily.InterNetworkV6)
			{
				BitArray bitArray = new BitArray(GetAddress().GetAddressBytes());
				BitArray bitArray2 = new BitArray(address.GetAddressBytes());
				if (bitArray.Length != bitArray2.Length)
				{
					throw new ArgumentException("Length of IP Address and Subnet Mask do not match.");
				}
				for (int i = 0; i < GetPrefixLength(); i++)
				{
					// BitArray stores each byte's lowest bit first, so this maps prefix bit i,
					// counted from the most significant bit, to its index: i = 0 gives 7, and i =
					// 9 gives 14, the 0x40 bit of the second byte.
					int bit = i / 8 * 8 + (7 - i % 8);
					if (bitArray2[bit] != bitArray[bit])
					{
						return false;
					}
				}
				return true;
			}
			return false;
		}

		private static byte GetMaxPrefixLength(AddressFamily addressFamily)
		{
			if (!addressFamily.IsAnyOf(AddressFamily.InterNetwork, AddressFamily.InterNetworkV6))
			{
				throw new ArgumentException("addrFam", $"Unexpected address family: {addressFamily}");
			}
			return (byte)((addressFamily == AddressFamily.InterNetwork) ? 32 : 128);
		}

		static IpNetwork()
		{
			// Parse throws on a bad literal, which would fail the type initializer, so these
			// strings must stay valid CIDR text.
			PrivateRanges = ParseAll("10.0.0.0/8", "172.16.0.0/12", "169.254.0.0/16", "192.168.0.0/16");
			PrivateRangesIpv6 = ParseAll("fc00::/7", "fe80::/10", "ff00::/8");
		}
	}
}
