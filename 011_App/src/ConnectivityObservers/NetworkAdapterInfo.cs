using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

namespace ConnectivityObservers
{
	/// <summary>
	/// Holds one network interface and a copy of the (address, bytes) pairs passed in. Later
	/// changes to the caller's list are not reflected.
	/// </summary>
	public class NetworkAdapterInfo
	{
		readonly List<Tuple<IPAddress, Byte[]>> addresses;
		NetworkInterface adapter;

		public NetworkAdapterInfo(NetworkInterface netWorkInterface, List<Tuple<IPAddress, Byte[]>> network)
		{
			addresses = new List<Tuple<IPAddress, Byte[]>>();

			adapter = netWorkInterface;

			addresses.Clear();
			addresses.AddRange(network);
		}

		public NetworkInterface GetAdapter()
		{
			return adapter;
		}

		public int GetAddressCount()
		{
			return addresses.Count;
		}

		public Tuple<IPAddress, Byte[]> GetAddressEntry(int index)
		{
			// Throws ArgumentOutOfRangeException when index is not below GetAddressCount().
			return addresses[index];
		}
	}
}
