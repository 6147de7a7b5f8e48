/*
 * Holds an IP address plus several interface values, either left empty or filled from a native
 * address-info structure at a pointer. The pointer constructor reads the same memory three ways:
 * as the full info structure, as a 16-bit address family, and as a socket address union. It then
 * copies the fields through the setter methods.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace SocketEndpoints
{
	public class SocketEndpoint
	{
		private IPAddress address;

		private uint flowInfo;

		private ulong sequenceNumber;

		private byte[] data;

		private System.Net.NetworkInformation.NetworkInterfaceType transport;

		private byte scope;

		private uint checksum;

		public IPAddress Address
		{
			get
			{
				return address;
			}
			set
			{
				address = value;
			}
		}

		[SpecialName]
		public uint GetFlowInfo()
		{
			return flowInfo;
		}

		[SpecialName]
		public void SetFlowInfo(uint value)
		{
			flowInfo = value;
		}

		[SpecialName]
		public ulong GetSequenceNumber()
		{
			return sequenceNumber;
		}

		[SpecialName]
		public void SetSequenceNumber(ulong value)
		{
			sequenceNumber = value;
		}

		[SpecialName]
		public byte[] GetData()
		{
			return data;
		}

		[SpecialName]
		public void SetData(byte[] value)
		{
			data = value;
		}

		[SpecialName]
		public System.Net.NetworkInformation.NetworkInterfaceType GetTransport()
		{
			return transport;
		}

		[SpecialName]
		public void SetTransport(System.Net.NetworkInformation.NetworkInterfaceType value)
		{
			transport = value;
		}

		[SpecialName]
		public byte GetScope()
		{
			return scope;
		}

		[SpecialName]
		public void SetScope(byte value)
		{
			scope = value;
		}

		[SpecialName]
		public uint GetChecksum()
		{
			return checksum;
		}

		[SpecialName]
		public void SetChecksum(uint value)
		{
			checksum = value;
		}

		public SocketEndpoint()
		{
			address = new IPAddress(0L);
		}

		/// <summary>
		/// The pointer must reference a NativeNetworkAddressInfo whose leading bytes form a socket
		/// address.
		/// </summary>
		public SocketEndpoint(IntPtr pointer)
		{
			address = new IPAddress(0L);
			NativeIpHelper.NativeNetworkAddressInfo peerInfo = (NativeIpHelper.NativeNetworkAddressInfo)Marshal.PtrToStructure(pointer, typeof(NativeIpHelper.NativeNetworkAddressInfo));
			// The first 16 bits hold the address family, which selects the IPv4 or IPv6 member of
			// the union.
			AddressFamily addressFamily = (AddressFamily)Marshal.ReadInt16(pointer);
			NativeRouting.SockAddrInet socketAddress = (NativeRouting.SockAddrInet)Marshal.PtrToStructure(pointer, typeof(NativeRouting.SockAddrInet));
			// Any family other than IPv4 or IPv6 leaves Address at 0.0.0.0.
			switch (addressFamily)
			{
			case AddressFamily.InterNetwork:
				Address = new IPAddress(socketAddress.Ipv4Address.Address);
				break;
			case AddressFamily.InterNetworkV6:
				Address = new IPAddress(socketAddress.Ipv6Address.Address.Bytes);
				break;
			}
			// Each stored value comes from the info field named in the call, despite the differing
			// setter names.
			SetFlowInfo(peerInfo.InterfaceIndex);
			SetSequenceNumber(peerInfo.InterfaceLuid);
			// A length of 6 copies six bytes of the physical address. A length of zero stores six
			// zero bytes instead.
			if (peerInfo.PhysicalAddressLength > 0)
			{
				SetData(new byte[peerInfo.PhysicalAddressLength]);
				Array.Copy(peerInfo.PhysicalAddress, GetData(), peerInfo.PhysicalAddressLength);
			}
			else
			{
				SetData(new byte[6]);
			}
			// The cast keeps State's numeric value unchanged.
			SetTransport((System.Net.NetworkInformation.NetworkInterfaceType)peerInfo.State);
			SetScope(peerInfo.Flags);
			SetChecksum(peerInfo.ReachabilityTime);
		}
	}
}
