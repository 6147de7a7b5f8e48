/*
 * Network status queries, route changes and address classification in one contract. Routes are
 * added with a destination, gateway, metric and interface name, and ResetRoutes takes no
 * arguments. IsTrustedNetwork is overloaded for a network name or an IP address, with strict
 * defaulting to false in both. ResolveAddresses takes its list by ref, so the callee can fill it
 * or replace the instance.
 */
using System.Collections.Generic;
using System.Net;

namespace Networking.Routes;

/// <summary>
/// Network state, routes and trust checks.
/// </summary>
public interface INetworkManager
{
    IConnectivityMonitor GetNetworkState();

    void Initialize();

    void AddRoute(IPAddress destination, IPAddress gateway, int metric, string interfaceName);

    bool IsNetworkUp();

    bool IsTunnelActive();

    bool IsDnsConfigured();

    void ResetRoutes();

    bool GetIsSecured();

    string NetworkId { get; }

    IPAddress GetGatewayAddress();

    int GetMtu();

    IPAddress GetLocalAddress();

    bool IsTrustedNetwork(string network, bool strict = false);

    bool IsTrustedNetwork(IPAddress address, bool strict = false);

    bool IsTrustedAddress(IPAddress address);

    bool IsPrivateAddress(IPAddress address);

    bool IsLoopbackAddress(IPAddress address);

    void ResolveAddresses(string hostName, ref List<IPAddress> addresses);

    bool IsNetworkAllowed(string network);
}
