/*
 * Event arguments that carry one IP address, set once at construction.
 */
using System.Net;

namespace Vpn.Events
{
    public class IpAddressEventArgs : System.EventArgs
    {
        public IPAddress IP { get; private set; }

        public IpAddressEventArgs(IPAddress ip)
        {
            IP = ip;
        }
    }
}
