/*
 * Supplies the IPv4 limited broadcast address, parsed again on every call.
 */
using System.Net;

namespace NetworkDefaults
{
    internal static class IpAddressDefaults
    {
        public static IPAddress GetBroadcastAddress()
        {
            return IPAddress.Parse("255.255.255.255");
        }
    }
}
