/*
 * Pins a host route for the web connectivity-probe address to an adapter's gateway and registers
 * hostname forwarding rules for the web and DNS probe hosts under the flow name
 * "WindowsConnectivityCheck". AddRoutes resolves the probe host, stores its IPv4 address in a
 * shared field, replaces the route and prepends the rules. RemoveRoutes takes that stored address
 * back, removes the flow and deletes the route, so it only acts after AddRoutes has stored a
 * non-null address.
 */
using NLog;
using DorlaTor.Core;
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Collections.Generic;
using Nwaaes4duTCUTFDZVtr;

namespace DorlaTor.Connectivity
{
    public class ConnectivityCheckRouteManager : RouteManagerBase
    {
        private RouteTable _routing;
        protected static readonly Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Last resolved probe address, swapped with Interlocked so RemoveRoutes deletes what
        /// AddRoutes stored; null means there is nothing to undo.
        /// </summary>
        private IPAddress _ncsiAddress;

        public ConnectivityCheckRouteManager()
        {
            _routing = new RouteTable();
        }

        public void AddRoutes(INetworkAdapter networkInterface = null)
        {
            log.Info("AddNetworkConnectivityCheckRoutes");

            var networkAdapterToRoute = networkInterface ?? NetworkInterfaceHelper.GetDefaultNetworkAdapter();
            // The gateway lookup uses the adapter picked on the line above, so with no argument it
            // receives the default adapter.
            var routeAddress = NetworkInterfaceHelper.GetAdapterInformation(networkAdapterToRoute).Item1;

            // A gateway lookup that yields IPAddress.Any ends the call before anything is resolved
            // or registered.
            if (routeAddress == IPAddress.Any)
            {
                log.Warn(
                    $"Unable to detect default network interface. {networkAdapterToRoute?.Name}");
                return;
            }

            IPAddress newNcsiAddress = null;
            try
            {
                var probeHost = WindowsNcsiHelper.GetWebProbeHost();
                // Only an IPv4 address is kept; a host resolving only to IPv6 leaves null, which
                // skips the web rule and the route below.
                newNcsiAddress = Dns.GetHostAddresses(probeHost).FirstOrDefault(addr => addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                Interlocked.Exchange(ref _ncsiAddress, newNcsiAddress);

                log.Trace($"using web probe host = {probeHost}, address = {newNcsiAddress}");
            }
            catch (Exception e)
            {
                log.Warn(e, "AddNetworkConnectivityCheckRoutes failed due to unexpected exception.");
                return;
            }

            var forwarders = new List<ConnectivityProbe>();
            // The DNS probe rule is optional: any failure, such as probe content that is not an IP
            // address, drops it silently while the web rule still goes ahead.
            try
            {
                var dnsIpContent = WindowsNcsiHelper.GetDnsProbeContent();
                var parsedDnsAddress = IPAddress.Parse(dnsIpContent);
                var forwarder = NcsiRouteService.CreateRule(WindowsNcsiHelper.GetDnsProbeHost(), parsedDnsAddress, "WindowsConnectivityCheck");
                forwarders.Add(forwarder);
            }
            catch (Exception)
            {
            }
            if (newNcsiAddress != null)
            {
                var forwarder = NcsiRouteService.CreateRule(WindowsNcsiHelper.GetWebProbeHost(), newNcsiAddress, "WindowsConnectivityCheck");
                forwarders.Add(forwarder);
                log.Info($"Delete routes to NewNcsiAddress: {newNcsiAddress}");
                // Deleted before the add so that a route from an earlier call is replaced instead
                // of left alongside.
                _routing.DeleteRoute(newNcsiAddress, RouteDefaults.GetDefaultMetric(), null);
                // Needs both an adapter and a non-negative interface index; without them the rule
                // is still registered but no route is added.
                if (networkAdapterToRoute != null
                    && NetworkInterfaceHelper.TryGetNetworkInterfaceIndex(networkAdapterToRoute, out var networkInterfaceIndex) 
                    && networkInterfaceIndex >= 0)
                {
                    log.Info($"Add route to NewNcsiAddress: {newNcsiAddress}");
                    _routing.AddRoute(newNcsiAddress, RouteDefaults.GetDefaultMetric(), routeAddress, networkInterfaceIndex);
                }
            }

            NcsiRouteService.PrependHostnameForwarder(forwarders, false);
        }

        public void RemoveRoutes()
        {
            log.Info("RemoveNetworkConnectivityCheckRoutes");

            // Exchanging with null makes a repeated RemoveRoutes call do nothing.
            var ncsiAddress = Interlocked.Exchange(ref _ncsiAddress, null);
            if (ncsiAddress != null)
            {
                NcsiRouteService.RemoveFlow("WindowsConnectivityCheck");
                log.Info($"Delete routes to NewNcsiAddress: {ncsiAddress}");
                _routing.DeleteRoute(ncsiAddress, RouteDefaults.GetDefaultMetric(), null);
            }
        }
    }
}
