/*
 * Declares IP address checks for subnets, private, loopback and route availability, and logging of
 * the network state in synchronous and asynchronous forms.
 */
using System.Net;
using System.Threading.Tasks;

namespace NetworkChecks
{
    public interface INetworkChecker
    {
        /// <summary>
        /// Takes both a mask and a prefix length, while the other network checks take an optional
        /// nullable prefix instead.
        /// </summary>
        bool MatchesSubnet(IPAddress address, IPAddress network, IPAddress mask, int prefixLength);
        bool IsPrivateAddress(IPAddress address);
        bool IsInSameNetwork(IPAddress address, IPAddress other, int? prefixLength = null);
        bool IsLoopbackAddress(IPAddress address);
        bool IsRouteAvailable(IPAddress address, IPAddress gateway, int? prefixLength = null);
        void LogNetworkState(bool includeDetails = true, string context = null);
        Task LogNetworkStateAsync(bool includeDetails = true, string context = null);
    }
}
