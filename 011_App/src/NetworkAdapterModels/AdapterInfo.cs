/*
 * Holds one row copied out of a native IP Helper structure and exposes it through plain get/set
 * pairs. The pointer constructor reads the same memory three ways: as the full row, as a leading
 * 16-bit address family, and as a socket-address union. It then picks the IPv4 or IPv6 view of the
 * union according to that family.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using NativeRouting;
using NativeIpHelper;
using NetworkInterfaceKind = System.Net.NetworkInformation.NetworkInterfaceType;

namespace NetworkAdapterModels
{
	public class AdapterInfo
	{
		private IPAddress address;

		private uint interfaceIndex;

		private ulong interfaceLuid;

		private byte[] physicalAddress;

		private NetworkInterfaceKind interfaceKind;

		private byte adapterStatus;

		private uint mtu;

		public IPAddress GetAddress()
		{
			return this.address;
		}

		public void SetAddress(IPAddress value)
		{
			this.address = value;
		}

		public uint GetInterfaceIndex()
		{
			return this.interfaceIndex;
		}

		public void SetInterfaceIndex(uint value)
		{
			this.interfaceIndex = value;
		}

		public ulong GetInterfaceLuid()
		{
			return this.interfaceLuid;
		}

		public void SetInterfaceLuid(ulong value)
		{
			this.interfaceLuid = value;
		}

		public byte[] GetPhysicalAddress()
		{
			return this.physicalAddress;
		}

		public void SetPhysicalAddress(byte[] value)
		{
			this.physicalAddress = value;
		}

		public NetworkInterfaceKind GetInterfaceKind()
		{
			return this.interfaceKind;
		}

		public void SetInterfaceKind(NetworkInterfaceKind value)
		{
			this.interfaceKind = value;
		}

		public byte GetAdapterStatus()
		{
			return this.adapterStatus;
		}

		public void SetAdapterStatus(byte value)
		{
			this.adapterStatus = value;
		}

		public uint GetMtu()
		{
			return this.mtu;
		}

		public void SetMtu(uint value)
		{
			this.mtu = value;
		}

		public AdapterInfo()
		{
			this.address = new IPAddress(0L);
		}

		public AdapterInfo(IntPtr source)
		{
			this.address = new IPAddress(0L);
			NativeNetworkAddressInfo row = Marshal.PtrToStructure<NativeNetworkAddressInfo>(source);
			// Socket addresses begin with their family field, so the first two bytes decide which
			// union view is valid. Any other family leaves the address at 0.0.0.0.
			AddressFamily addressFamily = (AddressFamily)Marshal.ReadInt16(source);
			SockAddrInet sockAddr = Marshal.PtrToStructure<SockAddrInet>(source);
			switch (addressFamily)
			{
				case AddressFamily.InterNetwork:
					{
						SetAddress(new IPAddress(sockAddr.Ipv4Address.Address));
						break;
					}
				case AddressFamily.InterNetworkV6:
					{
						SetAddress(new IPAddress(sockAddr.Ipv6Address.Address.Bytes));
						break;
					}
			}
			SetInterfaceIndex(row.InterfaceIndex);
			SetInterfaceLuid(row.InterfaceLuid);
			// A zero length yields six zero bytes rather than an empty array, the same value
			// ArpResolver returns for an unresolved address.
			if (row.PhysicalAddressLength > 0)
			{
				SetPhysicalAddress(new byte[row.PhysicalAddressLength]);
				Array.Copy(row.PhysicalAddress, GetPhysicalAddress(), (long)((ulong)row.PhysicalAddressLength));
			}
			else
			{
				SetPhysicalAddress(new byte[6]);
			}
			SetInterfaceKind((NetworkInterfaceKind)row.State);
			SetAdapterStatus(row.Flags);
			SetMtu(row.ReachabilityTime);
		}
	}
}
