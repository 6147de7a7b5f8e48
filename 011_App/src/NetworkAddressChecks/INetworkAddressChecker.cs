/*
 * Declares checks of an IP address against a start-end range with prefix length, private ranges
 * and a mask with optional prefix, plus a route-change toggle.
 */
namespace NetworkAddressChecks
{
    public interface INetworkAddressChecker
    {
        bool IsAddressInRange(System.Net.IPAddress address, System.Net.IPAddress rangeStart, System.Net.IPAddress rangeEnd, int prefixLength);
        bool IsPrivateAddress(System.Net.IPAddress address);
        bool IsAddressWithinMask(System.Net.IPAddress address, System.Net.IPAddress mask, System.Nullable<int> prefixLength = default);
        /// <summary>
        /// With no arguments the route change is enabled and no reason is passed.
        /// </summary>
        void ApplyRouteChange(bool enable = true, string reason = null);
    }
}
