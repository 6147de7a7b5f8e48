using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using NLog;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Misc.Dns;
using Windows.Networking.Connectivity;

namespace NetworkRouting
{
    /// <summary>
    /// Keeps route properties tied to the physical network and reapplies them when that network
    /// disappears.
    /// </summary>
    public class IpRouteManager : RoutingContracts.IRouteManager
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly RouteTables.RouteTable routeTable;
        
        private NetworkMonitoring2.NetworkConnectivityWatcher connectivityMonitor;
        private readonly object syncRoot;
        

        /// <summary>
        /// The route table is built from the options once and kept for the manager's lifetime.
        /// </summary>
        public IpRouteManager(RoutingOptions.RouteManagerOptions options)
        {
            syncRoot = new object();
            routeTable = new RouteTables.RouteTable(options);
        }

        public NetworkMonitoring2.NetworkConnectivityWatcher ConnectivityMonitor
        {
            get
            {
                lock (syncRoot)
                {
                    return connectivityMonitor;
                }
            }
            set
            {
                lock (syncRoot)
                {
                    if (connectivityMonitor != value)
                    {
                        connectivityMonitor = value;
                    }
                }
            }
        }

        public void ApplyDefaultAdapter()
        {
            var adapterInformation = DorlaTor.Core.NetworkInterfaceHelper.GetDefaultAdapterInformation();
            // Throws if ConnectivityMonitor has not been set, because the network name is read
            // through it.
            ApplyNetworkConfiguration(adapterInformation.LocalIp, adapterInformation.Gateway, adapterInformation.Depth, ConnectivityMonitor.GetNetworkName(adapterInformation.Name));
        }

        /// <summary>
        /// The four properties change inside one transaction, and the finally block closes it even
        /// if a setter throws.
        /// </summary>
        public void ApplyNetworkConfiguration(System.Net.IPAddress localAddress, System.Net.IPAddress gatewayAddress, int metric, string networkName)
        {
            routeTable.BeginTransaction();

            try
            {
                routeTable.LocalAddress = localAddress;
                routeTable.GatewayAddress = gatewayAddress;
                routeTable.Metric = metric;
                routeTable.NetworkName = networkName;
            }
            finally
            {
                routeTable.EndTransaction();
            }
        }

        /// <summary>
        /// Callers must hold syncRoot; this reads connectivityMonitor directly without taking the
        /// lock.
        /// </summary>
        private bool IsCurrentNetworkConnected()
        {
            if (connectivityMonitor == null)
            {
                Log.Warn("ConnectivityMonitor is not set, could not find network");
                return false;
            }

            if (!routeTable.ArePropertiesValid())
            {
                Log.Warn("IpRoutesManager current properties are not valid, could not find network");
                return false;
            }

            var profiles = connectivityMonitor.GetConnectionProfiles();
         
            var flag = false;
            
            // Only the first profile whose names match the stored network name is checked; any
            // failed check ends the search with false.
            foreach (var profile in profiles)
            {
                if (profile.GetNetworkNames().Contains(routeTable.NetworkName, StringComparer.OrdinalIgnoreCase))
                {
                    var networkInterface = ConnectivityMonitor.GetNetworkInterface(profile);

                    if (networkInterface == null)
                    {
                        break;
                    }

                    if (networkInterface.OperationalStatus != OperationalStatus.Up)
                    {
                        break;
                    }

                    // The interface must still carry the stored local address, gateway and metric,
                    // not just be up.
                    if (!DorlaTor.Core.NetworkInterfaceHelper.MatchesPartialConfig(networkInterface,  LocalAddress, GatewayAddress, Metric))
                    {
                        break;
                    }
                        
                    flag = true;
                    break;
                }
            }

            return flag;
        }

        /// <summary>
        /// Returns true only when the stored configuration was replaced with the current default
        /// adapter; exceptions are logged and give false.
        /// </summary>
        public bool UpdatePhysicalNetwork()
        {
            try
            {
                lock (syncRoot)
                {
                    // Adapter details are read before the check so the log shows what would
                    // replace the stored values.
                    var adapterInformation = DorlaTor.Core.NetworkInterfaceHelper.GetDefaultAdapterInformation();
                    Log.Info($"Current physical network details: {adapterInformation}");  
                    if (IsCurrentNetworkConnected())
                    {
                        Log.Info("Network " + NetworkName + " is still connected, no need to update physical network configuration");
                        return false;
                    }

                    // Reached when the monitor is missing or the stored properties are invalid;
                    // only a present monitor goes on to overwrite them.
                    if (ConnectivityMonitor == null)
                    {
                        Log.Info("ConnectivityMonitor is not set, could not find network");
                        return false;
                    }
                    else
                    {
                        Log.Info("Network " + NetworkName + " is missing. Updating physical network configuration");
                    }

                    // These setters run outside a route table transaction, unlike
                    // ApplyNetworkConfiguration.
                    routeTable.LocalAddress = adapterInformation.LocalIp;
                    routeTable.GatewayAddress = adapterInformation.Gateway;
                    routeTable.Metric = adapterInformation.Depth;
                    routeTable.NetworkName = ConnectivityMonitor.GetNetworkName(adapterInformation.Name);
                    return true;
                }
            }
            catch (System.Exception ex)
            {
                Log.Warn(ex, "Exception (intercepted) in UpdateNetworkDetails");
            }
            return false;
        }

        public void CommitRoutes()
        {
            routeTable.CommitRoutes();
        }

        public bool AreRoutePropertiesValid
        {
            get { return routeTable.ArePropertiesValid(); }
        }

        public string NetworkName
        {
            get { return routeTable.NetworkName; }
        }

        public IPAddress GatewayAddress
        {
            get { return routeTable.GatewayAddress; }
        }

        public int Metric
        {
            get { return routeTable.Metric; }
        }

        public IPAddress LocalAddress
        {
            get { return routeTable.LocalAddress; }
        }

        /// <summary>
        /// Only parse failures are caught and turned into false; other exceptions propagate.
        /// </summary>
        public bool AddRoute(string address, bool persistent = false)
        {
            try
            {
                // A null second argument is passed for every route added here.
                return routeTable.AddRoute(System.Net.IPAddress.Parse(address), null, persistent);
            }
            catch (System.FormatException e)
            {
                Log.Info("failed to parse IP Address. " + e.Message);
                return false;
            }
        }

        public bool AddRoute(System.Net.IPAddress address, bool persistent = false)
        {
            return routeTable.AddRoute(address, null, persistent);
        }

        /// <summary>
        /// Resolved addresses are added as persistent routes and also appended to the caller's
        /// list.
        /// </summary>
        public void ResolveHostAddresses(string hostName, ref List<System.Net.IPAddress> addresses)
        {
            hostName = hostName.DropStart(new string[2] { "http://",  "https://" }, true, StringComparison.OrdinalIgnoreCase).Split(":")[0];
            IPAddress[] swgAddressArr = Array.Empty<IPAddress>();
            // The failure handler returning true allows another try; the final handler returning
            // false stops retrying.
            DorlaTor.Retries.InvokeWithRetries(() =>
                {
                    // Each try waits up to 10000 ms for the DNS answer.
                    swgAddressArr = CustomDnsClient.Resolve(hostName, null, 10000, false).ToArray();
                }, 2, null, e =>
                {
                    Log.Warn("IpRouteManagerService: Failed to resolve address for Hostname: " + hostName);
                    return true;
                }, e =>
                {
                    Log.Error("IpRouteManagerService: All attempts to resolve address failed for Hostname: " + hostName);
                    return false;
                });

            // If every try failed, swgAddressArr is still empty.
            Log.Info("SWG: resolved IP address --> " + string.Join(", ", swgAddressArr.Select(address => address.ToString())));

            foreach (var address in swgAddressArr)
            {
                AddRoute(address, true);
                addresses.Add(address);
            }
        }

        /// <summary>
        /// Throws FormatException on a malformed address, unlike the string AddRoute overload.
        /// </summary>
        public bool IsAddressRouted(string address)
        {
            var ipAddress = IPAddress.Parse(address);
            return new AddressFilters.ExclusionFilter().IsAddressRouted(ipAddress);
        }
    }
}
