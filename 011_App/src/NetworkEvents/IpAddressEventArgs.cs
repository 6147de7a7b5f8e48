/*
 * Event arguments that carry a single IP address, set once by the constructor and read back
 * through GetAddress.
 */
using System;
using System.Net;

namespace NetworkEvents
{
    public class IpAddressEventArgs : EventArgs
    {
        private IPAddress _address;

        public IPAddress GetAddress()
        {
            return _address;
        }

        public IpAddressEventArgs(IPAddress address)
        {
            _address = address;
        }
    }
}
