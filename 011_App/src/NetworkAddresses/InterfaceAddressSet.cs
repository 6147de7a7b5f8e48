/*
 * Pairs a network interface with a fixed list of address entries and exposes them by count and
 * index.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
namespace NetworkAddresses
{
    internal class InterfaceAddressSet
    {
        private readonly List<Tuple<IPAddress, byte[]>> addresses = new List<Tuple<IPAddress, byte[]>>();
        private NetworkInterface networkInterface;
        /// <summary>
        /// Copies the caller's entries into this object's own list, so later changes to that list
        /// don't show here, though the tuples are shared; a null list makes AddRange throw.
        /// </summary>
        public InterfaceAddressSet(NetworkInterface networkInterface, List<Tuple<IPAddress, byte[]>> addresses)
        {
            this.networkInterface = networkInterface;
            this.addresses.Clear();
            this.addresses.AddRange(addresses);
        }
        public NetworkInterface Interface
        {
            get
            {
                return networkInterface;
            }
        }
        public int AddressCount
        {
            get
            {
                return addresses.Count;
            }
        }
        /// <summary>
        /// Valid indexes run from 0 to AddressCount - 1; any other index throws from the list.
        /// </summary>
        public Tuple<IPAddress, byte[]> this[int index]
        {
            get
            {
                return addresses[index];
            }
        }
    }
}
