/*
 * Declares a network router that connects to a server endpoint, reports its addresses and port,
 * and checks whether hosts or addresses are allowed or routed.
 */
using System.Collections.Generic;
using IPAddress = System.Net.IPAddress;

namespace VpnNetworking;

public interface INetworkRouter
{
    ServerEndpoint CurrentServer { get; }
    void Disconnect();
    void Connect(IPAddress serverAddress, IPAddress localAddress, int port, string profileName);
    bool IsReachable();
    void Reset();
    bool IsEnabled { get; }
    string ProfileName { get; }
    IPAddress LocalAddress { get; }
    int Port { get; }
    IPAddress RemoteAddress { get; }
    bool IsAllowed(string host, bool exact = false);
    bool IsAllowed(IPAddress address, bool exact = false);
    /// <summary>
    /// Passed by ref, so the callee may replace the list instance as well as fill it.
    /// </summary>
    void ResolveAddresses(string host, ref List<IPAddress> addresses);
    bool IsRouted(string host);
}
