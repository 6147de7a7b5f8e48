/*
 * Sends one ICMP echo to an address and returns true only when a reply arrives with Success
 * status.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace PingProbes;

public class PingProbe : PingProbing.IPingProbe
{
    public bool Ping(IPAddress ip, int timeoutMs)
    {
        using (System.Net.NetworkInformation.Ping ping = new System.Net.NetworkInformation.Ping())
        {
            PingReply reply = ping.Send(ip, timeoutMs);

            return reply is { Status: IPStatus.Success };
        }
    }
}
