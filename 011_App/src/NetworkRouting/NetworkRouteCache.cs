/*
 * Caches the default physical adapter's local address, gateway, interface index and network id in
 * a RouteTable, and answers questions against that cached baseline. Initialize or AddRoute fill
 * the table from the helper's default-adapter lookup. IsNetworkUp refreshes it when the cached
 * network no longer matches a live adapter. IsTunnelActive and IsDnsConfigured compare it with a
 * fresh adapter listing, while IsPrivateAddress and IsLoopbackAddress test an address against the
 * cached interface index. Most reads and writes of the cached properties are serialized by one
 * lock object, and the connectivity monitor must be set before any method that resolves a network
 * id runs.
 */
using IpRouting;
using Listing.Providers;
using NetworkChecks;
using NetworkDefaults;
using Networking.Routes;
using NLog;
using Routing;
using DorlaTor;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Misc.Dns;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace NetworkRouting
{
    public class NetworkRouteCache : INetworkManager
    {
        private static readonly Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Holds the cached baseline; its IsReady flag gates most of the checks below.
        /// </summary>
        private readonly RouteTable _ipRoutesManager;
        private readonly INetworkChecker _networkChecker;
        /// <summary>
        /// Stays null until SetConnectivityMonitor runs, and is replaced only under
        /// _ipRoutesManagerLock.
        /// </summary>
        private IConnectivityMonitor _connectivityMonitor;
        private readonly INetworkInterfaceHelper _networkInterfaceHelper;

        // Serializes access to _ipRoutesManager so a reader never observes
        // properties mid-transaction.
        private readonly object _ipRoutesManagerLock = new();

        public NetworkRouteCache(INetworkChecker networkChecker, INetworkInterfaceHelper networkInterfaceHelper)
        {
            // The RouteTable is built around the same checker that IsLoopbackAddress later uses
            // for route queries.
            _ipRoutesManager = new RouteTable(networkChecker);
            _networkChecker = networkChecker;
            _networkInterfaceHelper = networkInterfaceHelper;
        }

        /// <summary>
        /// Hands out the shared RouteTable itself, so changes made through the returned object are
        /// not serialized by _ipRoutesManagerLock.
        /// </summary>
        public RouteTable GetRoutesManager() => _ipRoutesManager;

        public IConnectivityMonitor GetNetworkState()
        {
            lock (_ipRoutesManagerLock) return _connectivityMonitor;
        }

        /// <summary>
        /// Sets the connectivity monitor used to check whether the cached network is still connected.
        /// </summary>
        public void SetConnectivityMonitor(IConnectivityMonitor value)
        {
            lock (_ipRoutesManagerLock) _connectivityMonitor = value;
        }

        /// <summary>
        /// Captures the current default network adapter into the RouteTable.
        /// No-op if the adapter information is incomplete.
        /// </summary>
        public void Initialize()
        {
            // An interface index of -1 marks an incomplete lookup; none of the other tuple values
            // are validated here.
            var (ipv4Address, gateway, ipv4Index, connectionName) = _networkInterfaceHelper.GetDefaultAdapterInformation();
            if (ipv4Index == -1)
            {
                Logger.Warn("SetDefaultNetInfo: adapter information is incomplete, leaving cache unchanged");
                return;
            }
            // GetNetworkState() is dereferenced directly, so SetConnectivityMonitor must be called
            // before Initialize or this throws NullReferenceException.
            AddRoute(ipv4Address, gateway, ipv4Index, GetNetworkState().ResolveNetworkId(connectionName));
        }

        public void AddRoute(IPAddress ipv4Address, IPAddress gateway, int ipv4Index, string networkId)
        {
            lock (_ipRoutesManagerLock)
            {
                // EndTransaction sits in finally, so the transaction is closed even if one of the
                // property setters throws.
                _ipRoutesManager.BeginTransaction();
                try
                {
                    _ipRoutesManager.LocalAddress = ipv4Address;
                    _ipRoutesManager.Gateway = gateway;
                    _ipRoutesManager.InterfaceIndex = ipv4Index;
                    _ipRoutesManager.NetworkId = networkId;
                }
                finally
                {
                    _ipRoutesManager.EndTransaction();
                }
            }
        }

        /// <summary>
        /// Reads _connectivityMonitor without taking the lock and is only called from inside the
        /// lock in IsNetworkUp; Monitor locks are reentrant, so the nested GetNetworkState calls do
        /// not deadlock.
        /// </summary>
        private bool IsNetworkConnected()
        {
            if (_connectivityMonitor == null)
            {
                Logger.Warn("ConnectivityMonitor is not set, could not find network");
                return false;
            }

            if (!_ipRoutesManager.IsReady)
            {
                Logger.Warn("IpRoutesManager current properties are not valid, could not find network");
                return false;
            }

            var networks = _connectivityMonitor.GetNetworkAdapters();
            bool doesNetworkExist = false;
            // Only the first network whose listed names contain the cached NetworkId
            // (case-insensitive) is examined, and every failed check breaks out, so later networks
            // are never tried and the result stays false.
            foreach (var network in networks)
            {
                if (network.GetListedNames().Contains(_ipRoutesManager.NetworkId, StringComparer.OrdinalIgnoreCase))
                {
                    var matchingAdapter = GetNetworkState().FindAdapter(network);
                    if (matchingAdapter == null)
                        break;
                    if (matchingAdapter.OperationalStatus != OperationalStatus.Up)
                        break;
                    // GetMtu() returns the cached interface index, and that index is what is
                    // passed as the last argument.
                    if (!NetworkInterfaceHelper.MatchesPartialConfig(matchingAdapter, GetLocalAddress(), GetGatewayAddress(), GetMtu()))
                        break;
                    doesNetworkExist = true;
                    break;
                }
            }
            return doesNetworkExist;
        }

        /// <summary>
        /// Sets the physical network properties according to the connected network
        /// </summary>
        /// <returns> true if properties were updated</returns>
        public bool IsNetworkUp()
        {
            try
            {
                // The lookup, the connectivity check and the writes all run under one lock, so the
                // decision and the update see the same baseline.
                lock (_ipRoutesManagerLock)
                {
                    var (ipv4Address, gateway, ipv4Index, connectionName) = _networkInterfaceHelper.GetDefaultAdapterInformation();
                    Logger.Info($"Current physical network details: {(ipv4Address, gateway, ipv4Index, connectionName)}");
                    if (ipv4Index == -1)
                    {
                        Logger.Warn("UpdateNetworkDetails: adapter information is incomplete, leaving cache unchanged");
                        return false;
                    }
                    // If the cached network still matches a live adapter, nothing changes and
                    // false is returned; only a missing or mismatched network reaches the update.
                    if (IsNetworkConnected())
                    {
                        Logger.Info($"Network {NetworkId} is still connected, no need to update physical network configuration");
                        return false;
                    }
                    else
                    {
                        // IsNetworkConnected already yields false for a null monitor, so this
                        // check is what keeps ResolveNetworkId from being called on null.
                        if (GetNetworkState() == null)
                        {
                            Logger.Info("ConnectivityMonitor is not set, could not find network");
                            return false;
                        }
                        Logger.Info($"Network {NetworkId} is missing. Updating physical network configuration");
                        // Example: the cached id no longer appears among any adapter's names and
                        // the helper reports index 7, so the table takes index 7 plus the resolved
                        // id and the method returns true.
                        _ipRoutesManager.LocalAddress = ipv4Address;
                        _ipRoutesManager.Gateway = gateway;
                        _ipRoutesManager.InterfaceIndex = ipv4Index;
                        _ipRoutesManager.NetworkId = GetNetworkState().ResolveNetworkId(connectionName);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and falls through to return false, so a caller cannot
                // tell a failure from "no update needed".
                Logger.Warn(ex, "Exception (intercepted) in UpdateNetworkDetails");
            }
            return false;
        }

        /// <summary>
        /// Checks whether the physical adapter we originally cached is still present, up,
        /// and still holds the cached address.
        /// </summary>
        public bool IsTunnelActive()
        {
            try
            {
                lock (_ipRoutesManagerLock)
                {
                    // An unready baseline counts as changed here (true), which differs from
                    // IsDnsConfigured.
                    if (!_ipRoutesManager.IsReady)
                    {
                        Logger.Info("Cached adapter info is not valid, treating as changed");
                        return true;
                    }

                    var cachedIndex = _ipRoutesManager.InterfaceIndex;
                    // This holds the cached local address, which must still appear among the
                    // adapter's IPv4 unicast addresses below.
                    var cachedIp = _ipRoutesManager.LocalAddress;

                    // Adapters are listed fresh on every call and matched only on the cached IPv4
                    // index, not on name or network id.
                    var adapter = NetworkInterfaceProvider.GetAllNetworkAdaptersFresh()
                        .FirstOrDefault(a => a.Ipv4Index == cachedIndex);
                    if (adapter == null)
                    {
                        Logger.Info($"Cached adapter (index={cachedIndex}, IP={cachedIp}) is gone");
                        return true;
                    }
                    if (adapter.OperationalStatus != OperationalStatus.Up)
                    {
                        Logger.Info($"Cached adapter (index={cachedIndex}, name={adapter.Name}, IP={cachedIp}) is {adapter.OperationalStatus}");
                        return true;
                    }

                    var addresses = adapter.UnicastAddresses;
                    if (addresses.Count == 0)
                    {
                        Logger.Info($"Cached adapter (index={cachedIndex}) has no addresses");
                        return true;
                    }

                    var stillHasIp = addresses.Any(addr =>
                        addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                        addr.Address.Equals(cachedIp));

                    if (!stillHasIp)
                    {
                        var actualIps = addresses
                            .Where(addr => addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            .Select(addr => addr.Address.ToString());
                        Logger.Info($"Cached adapter (index={cachedIndex}) IP changed from {cachedIp} to [{string.Join(", ", actualIps)}]");
                    }
                    return !stillHasIp;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Exception in HasCachedAdapterChanged, treating as changed");
                // Any exception is reported as a change, matching the other failure paths in this
                // method.
                return true;
            }
        }

        /// <summary>
        /// Returns true only if we have a valid cached baseline and the cached
        /// adapter is confirmed missing, down, or re-addressed. Returns false
        /// when there is no valid baseline.
        /// </summary>
        public bool IsDnsConfigured()
        {
            // IsReady is read here without the lock and read again under the lock inside
            // IsTunnelActive; if the baseline becomes unready in between, the inner check returns
            // true.
            if (!_ipRoutesManager.IsReady)
            {
                Logger.Trace("HasConfirmedAdapterChanged: no valid baseline, reporting no change");
                return false;
            }
            return IsTunnelActive();
        }

        public void ResetRoutes()
        {
            // Delegates to RouteTable.PruneRoutes without taking _ipRoutesManagerLock.
            _ipRoutesManager.PruneRoutes();
        }

        /// <summary>
        /// These accessors read the table without the lock; GetMtu returns the cached interface
        /// index.
        /// </summary>
        public bool GetIsSecured() => _ipRoutesManager.IsReady;
        public string NetworkId => _ipRoutesManager.NetworkId;
        public IPAddress GetGatewayAddress() => _ipRoutesManager.Gateway;
        public int GetMtu() => _ipRoutesManager.InterfaceIndex;
        public IPAddress GetLocalAddress() => _ipRoutesManager.LocalAddress;

        public bool IsTrustedNetwork(string ip, bool shouldOverrideDefault = false)
        {
            try
            {
                // Adds a route for the parsed address with a null second argument. Only
                // FormatException is caught, so a null string or an exception from AddRoute
                // propagates to the caller.
                return _ipRoutesManager.AddRoute(IPAddress.Parse(ip), null, shouldOverrideDefault);
            }
            catch (FormatException ex)
            {
                Logger.Warn(ex, "failed to parse IP Address");
                return false;
            }

        }
        public bool IsTrustedNetwork(IPAddress ip, bool shouldOverrideDefault = false)
        {
            return _ipRoutesManager.AddRoute(ip, null, shouldOverrideDefault);
        }
        public bool IsTrustedAddress(IPAddress ip)
        {
            // Removes routes matching the address and returns whatever the table reports.
            return _ipRoutesManager.RemoveRouteByAddress(ip);
        }
        /// <summary>
        /// Returns true when the best egress interface for <paramref name="ip"/> is the
        /// cached physical adapter. The cached index is re-read after the lookup, and a
        /// change while resolving is treated as not routed.
        /// </summary>
        public bool IsPrivateAddress(IPAddress ip)
        {
            if (ip == null)
            {
                return false;
            }

            try
            {
                int pinnedIpv4Index;
                lock (_ipRoutesManagerLock)
                {
                    if (!_ipRoutesManager.IsReady)
                    {
                        Logger.Info("IsRoutedViaCachedAdapter: no valid physical adapter is cached");
                        return false;
                    }
                    pinnedIpv4Index = _ipRoutesManager.InterfaceIndex;
                }

                // The egress lookup runs outside the lock so other lock users are not blocked
                // during it, which is why the cached index is checked again afterwards. Example:
                // pinned 12, egress 12 and index still 12 gives true; egress 5 gives false.
                var interfaceEgressAdapter = _networkInterfaceHelper.GetBestInterfaceForAddress(ip, false);
                if (interfaceEgressAdapter == null)
                {
                    Logger.Info($"IsRoutedViaCachedAdapter({ip}): no egress interface resolved");
                    return false;
                }

                lock (_ipRoutesManagerLock)
                {
                    // A baseline that became unready or moved to another index during the lookup
                    // invalidates the answer, whatever the egress result was.
                    if (!_ipRoutesManager.IsReady || _ipRoutesManager.InterfaceIndex != pinnedIpv4Index)
                    {
                        Logger.Info($"IsRoutedViaCachedAdapter({ip}): cached adapter changed while " +
                                    "resolving egress; treating as not routed");
                        return false;
                    }
                    if (interfaceEgressAdapter.Ipv4Index != pinnedIpv4Index)
                    {
                        Logger.Info($"IsRoutedViaCachedAdapter({ip}): egress interface {interfaceEgressAdapter.Ipv4Index} is " +
                                    $"not the cached physical adapter {pinnedIpv4Index}");
                        return false;
                    }

                    return true;
                }

            }
            catch (Exception ex)
            {
                Logger.Warn(ex, $"IsRoutedViaCachedAdapter({ip}) threw; treating as not routed");
                return false;
            }
        }

        /// <summary>
        /// Checks whether a route for <paramref name="ip"/> is available on the cached
        /// physical interface. Returns false when no valid adapter is cached.
        /// </summary>
        public bool IsLoopbackAddress(IPAddress ip)
        {
            if (ip == null)
            {
                return false;
            }

            try
            {
                int physicalAdapterIndex;
                lock (_ipRoutesManagerLock)
                {
                    if (!_ipRoutesManager.IsReady)
                    {
                        return false;
                    }
                    physicalAdapterIndex = _ipRoutesManager.InterfaceIndex;
                }
                // The index is copied under the lock, then the route query runs outside it, with
                // the broadcast default passed as the second argument.
                return _networkChecker.IsRouteAvailable(ip, IpAddressDefaults.GetBroadcastAddress(), physicalAdapterIndex);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"HasPinnedRouteFor({ip}) failed; failing closed");
                // Unlike the other checks, exceptions here are logged and rethrown instead of
                // being turned into a result.
                throw;
            }
        }

        public void ResolveAddresses(string swgGateway, ref List<IPAddress> gateways)
        {

            // DropStart handles the scheme prefixes, and Split(":")[0] then drops any port, so
            // "gw.example:8443" becomes "gw.example".
            string hostname = swgGateway.DropStart(new[] { "http://", "https://" }, true, StringComparison.OrdinalIgnoreCase).Split(":")[0];
            IPAddress[] swgAddressArr = Array.Empty<IPAddress>();
            // Resolution goes through Retries.InvokeWithRetries with a count of 2. The first
            // callback logs a warning and returns true, and the second logs an error and returns
            // false. Because the lambda assigns swgAddressArr, a later successful attempt replaces
            // the empty array.
            Retries.InvokeWithRetries(() => {
                swgAddressArr = CustomDnsClient.Resolve(hostname, null, 10000, false, true, true, true).ToArray();
                },2, null, ex => {
                Logger.Warn("IpRouteManagerService: Failed to resolve address for Hostname: " + hostname);
                    return true;
            }, ex => {
                Logger.Error("IpRouteManagerService: All attempts to resolve address failed for Hostname: " + hostname);
                return false;
                    });
            // If every attempt fails and no exception escapes the retry helper, swgAddressArr is
            // still empty here.
            Logger.Info("SWG: resolved IP address --> " + string.Join(", ", swgAddressArr.Select(address => address.ToString())));
            // Each address gets a route with shouldOverrideDefault set to true and is appended to
            // the caller's list; gateways must be non-null, and addresses already in it are not
            // filtered out.
            foreach (var address in swgAddressArr)
            {
                IsTrustedNetwork(address, true);
                gateways.Add(address);
            }

        }

        public bool IsNetworkAllowed(string ip)
        {
             // IPAddress.Parse throws on an invalid or null string, and the check goes to a new
             // RouteManager instance rather than to the cached table.
             return new RouteManager().IsPrivateAddress(IPAddress.Parse(ip));
        }
    }
}
