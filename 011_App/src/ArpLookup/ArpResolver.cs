/*
 * Maps IP addresses to hardware addresses, first from an ARP table object and then, for entries
 * that are missing or all zero, by asking the OS through ResolveIpNetEntry2 on each active
 * interface. ResolveMacs does the work under a lock on the table, and ResolveMac wraps it for a
 * single address. EnableCache refreshes the table once and then leaves it as is. With the cache
 * off, every ResolveMacs call refreshes the table first. Addresses that stay unresolved come back
 * as six zero bytes, not null.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using NativeIpHelper;

namespace ArpLookup
{
	public class ArpResolver
	{
		/// <summary>
		/// Also serves as the lock object, so turning the cache on or off is serialized with
		/// lookups.
		/// </summary>
		private ArpTable arpCache;

		private bool cacheEnabled;

		public ArpResolver()
		{
			this.arpCache = new ArpTable();
		}

		public void EnableCache()
		{
			lock (this.arpCache)
			{
				if (!this.cacheEnabled)
				{
					this.cacheEnabled = true;
					this.arpCache.Refresh();
				}
			}
		}

		public void DisableCache()
		{
			lock (this.arpCache)
			{
				if (this.cacheEnabled)
				{
					this.cacheEnabled = false;
				}
			}
		}

		public byte[] ResolveMac(IPAddress ipAddress)
		{
			List<Tuple<IPAddress, byte[]>> resolvedMacs = this.ResolveMacs(new List<IPAddress>
			{
				ipAddress
			});
			// ResolveMacs returns one entry per input address, so a one-item list yields its
			// answer at index 0; the six zero bytes below are returned only when the list is
			// empty.
			int? count = resolvedMacs?.Count;
			if (!(count == 0))
			{
				return resolvedMacs[0].Item2;
			}
			return new byte[6];
		}

		public List<Tuple<IPAddress, byte[]>> ResolveMacs(List<IPAddress> ipAddresses)
		{
			List<Tuple<IPAddress, byte[]>> result = new List<Tuple<IPAddress, byte[]>>();
			if (ipAddresses == null)
			{
				return result;
			}
			if (ipAddresses.Count == 0)
			{
				return result;
			}
			lock (this.arpCache)
			{
				{
					if (!this.cacheEnabled)
					{
						this.arpCache.Refresh();
					}
					foreach (IPAddress ipaddress in ipAddresses)
					{
						byte[] macBytes = this.arpCache.FindPhysicalAddressByIPAddress(ipaddress);

						// Failures from network resolution are swallowed so one bad address does
						// not stop the others; that entry then keeps the value read from the
						// table.
						try
						{
							bool isUnresolved = true;
							if (macBytes != null)
							{
								// An all-zero address counts as unresolved: FindIndex returns -1
								// when no byte is nonzero, as for {0,0,0,0,0,0}.
								isUnresolved = (Array.FindIndex(macBytes, b => b != 0) == -1);
							}
							if (isUnresolved)
							{
								macBytes = this.ResolveFromNetwork(ipaddress);
							}
						}
						catch
						{
						}
						result.Add(new Tuple<IPAddress, byte[]>(
							ipaddress, ((macBytes == null) ? new byte[6] : macBytes)
						));
					}
				}
			}
			return result;
		}

		private byte[] ResolveFromNetwork(IPAddress ipAddress)
		{
			if (ipAddress == null)
			{
				throw new ArgumentException("IP address cannot be null", "ipAddress");
			}
			if (ipAddress.AddressFamily != AddressFamily.InterNetwork && ipAddress.AddressFamily != AddressFamily.InterNetworkV6)
			{
				throw new NotSupportedException("Address should be either a IPv4 or IPv6 address");
			}
			NativeNetworkAddressInfo row = default(NativeNetworkAddressInfo);
			NetworkInterfaceComponent family = NetworkInterfaceComponent.IPv4;
			row.PhysicalAddressLength = 0u;
			row.InterfaceIndex = 0u;
			row.InterfaceLuid = 0uL;
			AddressFamily addressFamily = ipAddress.AddressFamily;
			if (addressFamily != AddressFamily.InterNetwork)
			{
				if (addressFamily == AddressFamily.InterNetworkV6)
				{
					ipAddress.GetAddressBytes().CopyTo(row.Address.Ipv6Address.Address.Bytes, 0);
					family = NetworkInterfaceComponent.IPv6;
				}
			}
			else
			{
				row.Address.Ipv4Address.Address = BitConverter.ToUInt32(ipAddress.GetAddressBytes());
				family = NetworkInterfaceComponent.IPv4;
			}
			foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (networkInterface.OperationalStatus == OperationalStatus.Up && networkInterface.Supports(family))
				{
					int interfaceIndex = 0;
					if (family == NetworkInterfaceComponent.IPv4)
					{
						interfaceIndex = networkInterface.GetIPProperties().GetIPv4Properties().Index;
					}
					else
					{
						interfaceIndex = networkInterface.GetIPProperties().GetIPv6Properties().Index;
					}
					row.InterfaceIndex = (uint)interfaceIndex;
					// Each up interface of the matching family is tried in turn, and a zero return
					// is taken as success. The first hit wins; if none succeeds, the method falls
					// through to null.
					if (NativeIpHelperMethods.ResolveIpNetEntry2(ref row, IntPtr.Zero) == 0)
					{
						byte[] macBytes = new byte[row.PhysicalAddressLength];
						Array.Copy(row.PhysicalAddress, macBytes, (long)((ulong)row.PhysicalAddressLength));
						return macBytes;
					}
				}
			}
			return null;
		}
	}
}
