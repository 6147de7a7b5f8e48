/*
 * Declares one boolean check over an IPAddress and an integer parameter named prefix.
 */
using System.Net;

namespace NetworkProbes
{
    public interface INetworkProbe
    {
        bool IsPortReachable(IPAddress ip, int prefix);
    }
}
