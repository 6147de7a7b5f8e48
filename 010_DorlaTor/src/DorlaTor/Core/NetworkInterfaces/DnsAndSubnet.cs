using System.Net;

namespace DorlaTor.Core
{
    /// <summary>A DNS server of the default adapter and whether it is in the adapter's own subnet.</summary>
    public class DnsAndSubnet
    {
        public DnsAndSubnet(IPAddress dnsIp, bool isDnsAndUserInSameSubnet)
        {
            DnsIp = dnsIp;
            IsDnsAndUserInSameSubnet = isDnsAndUserInSameSubnet;
        }

        public IPAddress DnsIp { get; }

        public bool IsDnsAndUserInSameSubnet { get; }
    }
}
