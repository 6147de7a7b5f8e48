using System.Net;

namespace RoutingContracts
{
    /// <summary>
    /// Routing contract: the physical network's address, gateway and metric plus the routes added
    /// over it.
    /// </summary>
    public interface IRouteManager
    {
        void ApplyNetworkConfiguration(IPAddress localAddress, IPAddress gatewayAddress, int metric, string networkName);
        void ApplyDefaultAdapter();

        string NetworkName { get; }
        bool AddRoute(string address, bool persistent = false);
        bool AddRoute(IPAddress address, bool persistent = false);
        /// <summary>
        /// The list is passed by reference, and resolved addresses are appended to it.
        /// </summary>
        void ResolveHostAddresses(string hostName, ref System.Collections.Generic.List<IPAddress> addresses);
        bool IsAddressRouted(string address);

        void CommitRoutes();
        
        /// <summary>
        /// True means the stored physical configuration was replaced.
        /// </summary>
        bool UpdatePhysicalNetwork();
        
        IPAddress GatewayAddress { get; }
        int Metric { get; }
        IPAddress LocalAddress { get; }
        bool AreRoutePropertiesValid { get; }
    }
}
