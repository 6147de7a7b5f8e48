using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace SocketEndpoints
{
	/// <summary>
	/// Endpoint details read from a native peer record: address, flow info, sequence number, data
	/// bytes, transport, scope and checksum.
	/// </summary>
	public class SocketEndpoint
	{
		private IPAddress address;

		private uint flowInfo;

		private ulong sequenceNumber;

		private byte[] data;

		private b6MI6r3GpGAONXdOsAul.TransportType transport;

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
		public b6MI6r3GpGAONXdOsAul.TransportType GetTransport()
		{
			return transport;
		}

		[SpecialName]
		public void SetTransport(b6MI6r3GpGAONXdOsAul.TransportType value)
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

		public SocketEndpoint(IntPtr pointer)
		{
			address = new IPAddress(0L);
			// The same pointer is read three ways: as the peer record, as a 16-bit family, and as
			// a socket address.
			pA7pOQ320TKxTOuyl4YQ.PeerInfo peerInfo = (pA7pOQ320TKxTOuyl4YQ.PeerInfo)Marshal.PtrToStructure(pointer, typeof(pA7pOQ320TKxTOuyl4YQ.PeerInfo));
			// The first two bytes hold the address family, which selects the socket-address
			// variant read below.
			AddressFamily addressFamily = (AddressFamily)Marshal.ReadInt16(pointer);
			OSUAAC32i37D7mpZ8xmY.SocketAddressData socketAddress = (OSUAAC32i37D7mpZ8xmY.SocketAddressData)Marshal.PtrToStructure(pointer, typeof(OSUAAC32i37D7mpZ8xmY.SocketAddressData));
			switch (addressFamily)
			{
			case AddressFamily.InterNetwork:
				Address = new IPAddress(socketAddress.U0032aPJsqW.hh73GhDVsmL);
				break;
			case AddressFamily.InterNetworkV6:
				Address = new IPAddress(socketAddress.sJ732Dsl1aL.O7T32WGYQUC.baI323AOcyg);
				break;
			}
			SetFlowInfo(peerInfo.qHc321qv1im);
			SetSequenceNumber(peerInfo.Xu632L7QVe2);
			// The copy length comes from the native count, so that many bytes must exist in the
			// source array.
			if (peerInfo.Ac132oCOyNV > 0)
			{
				SetData(new byte[peerInfo.Ac132oCOyNV]);
				Array.Copy(peerInfo.vnV32EA9rim, GetData(), peerInfo.Ac132oCOyNV);
			}
			else
			{
				// With a count of zero or less, Data becomes a zeroed 6-byte array instead of
				// null.
				SetData(new byte[6]);
			}
			SetTransport((b6MI6r3GpGAONXdOsAul.TransportType)peerInfo.rfn32MirF2x);
			SetScope(peerInfo.KJP32QEDbGL);
			SetChecksum(peerInfo.K0D32FdVOyL);
		}
	}
}
