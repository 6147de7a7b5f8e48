/*
 * Implements the ping probe with one ICMP echo; a success status answers true, while a timeout or
 * any other status answers false.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace PingChecks
{
    public class PingConnectivityChecker : PingProbing.IPingProbe
    {
        public bool Ping(IPAddress address, int timeout)
        {
            using System.Net.NetworkInformation.Ping ping = new System.Net.NetworkInformation.Ping();
            PingReply pingReply = ping.Send(address, timeout);
            return pingReply != null && pingReply.Status == IPStatus.Success;
        }
    }
}
