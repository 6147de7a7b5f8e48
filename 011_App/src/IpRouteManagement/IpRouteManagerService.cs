/*
 * Keeps the physical network's gateway, local address, prefix length and network name in an
 * IpRoutesManager and adds routes for individual addresses through it. ApplyNetworkDetails writes
 * all four values inside a Begin/EndTransaction pair. UpdatePhysicalNetwork rewrites them only
 * when the ConnectivityMonitor no longer shows the recorded network as connected. syncRoot
 * serializes access to the monitor and the update, while the read-only properties forward to
 * routesManager without locking.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using DorlaTor;
using DorlaTor.Core.Extensions;
using DorlaTor.Core;
using DorlaTor.Core.Misc.Dns;

namespace IpRouteManagement
{
    public class IpRouteManagerService : IpRouteManagerBase
    {
        private static readonly NLog.Logger logger;
        private readonly IpRoutesManager routesManager;
        private ConnectivityMonitor? connectivityMonitor;
        private readonly object syncRoot;

        public IpRoutesManager RoutesManager
        {
            get
            {
                return routesManager;
            }
        }

        public IpRouteManagerService(RouteTableProvider routeTableProvider)
        {
            syncRoot = new object();
            routesManager = new IpRoutesManager(routeTableProvider);
        }

        public ConnectivityMonitor? ConnectivityMonitor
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
            var physicalNetworkInfo = NetworkInterfaceHelper.GetDefaultAdapterInformation();
            // Tuple items 1 to 3 are the gateway, local address and prefix length, in
            // ApplyNetworkDetails' parameter order; item 4 is turned into the network name.
            ApplyNetworkDetails(physicalNetworkInfo.Item1, physicalNetworkInfo.Item2, physicalNetworkInfo.Item3, ConnectivityMonitor.GetNetworkName(physicalNetworkInfo.Item4));
        }

        public void ApplyNetworkDetails(IPAddress gatewayAddress, IPAddress localAddress, int prefixLength, string networkName)
        {
            routesManager.BeginTransaction();
            try
            {
                routesManager.GatewayAddress = gatewayAddress;
                routesManager.LocalAddress = localAddress;
                routesManager.PrefixLength = prefixLength;
                routesManager.NetworkName = networkName;
            }
            finally
            {
                // In finally so that a throwing setter cannot leave the transaction open.
                routesManager.EndTransaction();
            }
        }

        /// <summary>
        /// Requires a monitor and valid routes, then looks at the first adapter whose network names
        /// include NetworkName, ignoring case. The result is true only if that adapter's interface
        /// is found, is Up, and still matches the recorded local address, gateway and prefix
        /// length. Every break ends the search, so a later adapter with the same name is never
        /// checked.
        /// </summary>
        private bool IsNetworkStillConnected()
        {
            if (connectivityMonitor == null)
            {
                logger.Warn("ConnectivityMonitor is not set, could not find network");
                return false;
            }
            if (!routesManager.RoutesValid)
            {
                logger.Warn("IpRoutesManager current properties are not valid, could not find network");
                return false;
            }
            var rows = connectivityMonitor.GetAdapters();
            var connectionFound = false;
            foreach (var row in rows)
            {
                if (row.GetNetworkNames().Contains(routesManager.NetworkName, StringComparer.OrdinalIgnoreCase))
                {
                    var physicalNic = ConnectivityMonitor.FindNetworkInterface(row);
                    if (physicalNic == null) break;
                    if (physicalNic.OperationalStatus != OperationalStatus.Up) break;
                    if (!NetworkInterfaceHelper.MatchesPartialConfig(physicalNic, LocalAddress, GatewayAddress, PrefixLength)) break;
                    connectionFound = true;
                    break;
                }
            }
            return connectionFound;
        }

        /// <summary>
        /// Returns true only when it replaced the recorded details with the current default
        /// adapter's. It returns false when the network is still connected, when no monitor is set,
        /// or on any exception, which is logged. Unlike ApplyNetworkDetails, it sets the four
        /// values without a transaction.
        /// </summary>
        public bool UpdatePhysicalNetwork()
        {
            try
            {
                lock (syncRoot)
                {
                    // Read before the check so it can be logged either way.
                    var physicalNetworkInfo = NetworkInterfaceHelper.GetDefaultAdapterInformation();
                    logger.Info($"Current physical network details: {physicalNetworkInfo}");
                    if (IsNetworkStillConnected())
                    {
                        logger.Info("Network " + NetworkName + " is still connected, no need to update physical network configuration");
                        return false;
                    }
                    // Also reached when IsNetworkStillConnected returned false only because the
                    // monitor was null; this check keeps the old details in that case.
                    if (ConnectivityMonitor == null)
                    {
                        logger.Info("ConnectivityMonitor is not set, could not find network");
                        return false;
                    }
                    logger.Info("Network " + NetworkName + " is missing. Updating physical network configuration");
                    routesManager.GatewayAddress = physicalNetworkInfo.Item1;
                    routesManager.LocalAddress = physicalNetworkInfo.Item2;
                    routesManager.PrefixLength = physicalNetworkInfo.Item3;
                    routesManager.NetworkName = ConnectivityMonitor.GetNetworkName(physicalNetworkInfo.Item4);
                    return true;
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Exception (intercepted) in UpdateNetworkDetails");
            }
            return false;
        }

        public void CompleteRouteTransaction()
        {
            routesManager.CompleteTransaction();
        }

        public bool RoutesValid
        {
            get
            {
                return routesManager.RoutesValid;
            }
        }

        public string NetworkName
        {
            get
            {
                return routesManager.NetworkName;
            }
        }

        public IPAddress GatewayAddress
        {
            get
            {
                return routesManager.GatewayAddress;
            }
        }

        public int PrefixLength
        {
            get
            {
                return routesManager.PrefixLength;
            }
        }

        public IPAddress LocalAddress
        {
            get
            {
                return routesManager.LocalAddress;
            }
        }

        /// <summary>
        /// Only a malformed address string is turned into false; other exceptions propagate.
        /// </summary>
        public bool AddRoute(string address, bool persistent = false)
        {
            try
            {
                return routesManager.AddRoute(IPAddress.Parse(address), null, persistent);
            }
            catch (FormatException ex)
            {
                logger.Info("failed to parse IP Address. " + ex.Message);
                return false;
            }
        }

        public bool AddRoute(IPAddress address, bool persistent = false)
        {
            return routesManager.AddRoute(address, null, persistent);
        }

        public void ResolveSwgAddresses(string address, ref List<IPAddress> addresses)
        {
            var host = address.DropStart(new string[] { "http://", "https://" }, true, StringComparison.OrdinalIgnoreCase).Split(":")[0];
            IPAddress[] swgAddressArr = Array.Empty<IPAddress>();
            // The assignment sits inside the lambda so a successful attempt overwrites the empty
            // default.
            Retries.InvokeWithRetries(() => swgAddressArr = CustomDnsClient.Resolve(host, null, 10000, false, true, true, true).ToArray(), 2,
                null, (e => { logger.Warn("IpRouteManagerService: Failed to resolve address for Hostname: " + host); return true; }),
                (e => { logger.Error("IpRouteManagerService: All attempts to resolve address failed for Hostname: " + host); return false; })
            );

            // If every attempt failed, swgAddressArr is still empty at this point.
            logger.Info("SWG: resolved IP address --> " + string.Join(", ", swgAddressArr.Select(resolved => resolved.ToString())));

            foreach (var resolved in swgAddressArr)
            {
                AddRoute(resolved, true);
                addresses.Add(resolved);
            }
        }

        /// <summary>
        /// Uses a fresh IpRouteChecker rather than routesManager; unlike AddRoute, a malformed
        /// string throws here.
        /// </summary>
        public bool HasRoute(string address)
        {
            return new IpRouteChecker().HasRoute(IPAddress.Parse(address));
        }

        static IpRouteManagerService()
        {
            logger = LogManager.GetCurrentClassLogger();
        }
    }
}
