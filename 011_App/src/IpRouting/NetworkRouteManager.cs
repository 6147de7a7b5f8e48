using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using NLog;
using DorlaTor;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Misc.Dns;

namespace IpRouting
{
    public class NetworkRouteManager : RoutesManager
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private readonly IpRoutesManager _netWrapper;
        private ConnectivityMonitor _connectivityMonitor;
        private readonly object _lock;

        public IpRoutesManager GetRoutesManager() => _netWrapper;

        public NetworkRouteManager(RouteConfiguration configuration)
        {
            _lock = new object();
            _netWrapper = new IpRoutesManager(configuration);
        }

        /// <summary>
        /// Getter for the connectivityMonitor, for thread safety reasons as this is called from the more async Api layer.
        /// </summary>
        public ConnectivityMonitor GetConnectivityMonitor()
        {
            lock (_lock)
            {
                return _connectivityMonitor;
            }
        }

        /// <summary>
        /// Setter for the connectivityMonitor, for thread safety reasons as this is called from the more async Api layer.
        /// </summary>
        public void SetConnectivityMonitor(ConnectivityMonitor value)
        {
            lock (_lock)
            {
                // The reference comparison only skips a redundant assignment; the result is the
                // same either way.
                if (_connectivityMonitor != value)
                {
                    _connectivityMonitor = value;
                }
            }
        }

        /// <summary>
        /// Reads the current default adapter properties.
        /// </summary>
        public void ApplyDefaultAdapter()
        {
            var defaultAdapterConfig = NetworkInterfaceHelper.GetDefaultAdapterInformation();

            // GetConnectivityMonitor must have been given a monitor first; a null monitor makes
            // this line throw.
            ApplyNetworkDetails(defaultAdapterConfig.Ip, defaultAdapterConfig.Gateway, defaultAdapterConfig.IfIndex, GetConnectivityMonitor().RemapAdapterNameToName(defaultAdapterConfig.Name));
        }

        /// <summary>
        /// Sets the private adapter/network details of @_netWrapper using the IpRoutesManager setters.
        /// </summary>
        public void ApplyNetworkDetails(IPAddress ip, IPAddress gw, int if_index, string if_name)
        {
            lock (_lock)
            {
                // The four setters are grouped in one transaction, and finally ends it even if a
                // setter throws, so no transaction is left open.
                _netWrapper.StartTransaction();
                try
                {
                    _netWrapper.SetIp(ip);
                    _netWrapper.SetGateway(gw);
                    _netWrapper.SetInterfaceIndex(if_index);
                    _netWrapper.SetInterfaceName(if_name);
                }
                finally
                {
                    _netWrapper.EndTransaction();
                }
            }
        }

        /// <summary>
        /// Callers are expected to hold _lock; the method reads _connectivityMonitor and
        /// _netWrapper without taking it.
        /// </summary>
        private bool CurrentAdapterExistsAndConnected()
        {
            if (_connectivityMonitor == null)
            {
                Log.Warn("ConnectivityMonitor is not set, could not find network");
                return false;
            }

            if (!_netWrapper.AreAdapterPropertiesValid())
            {
                Log.Warn("IpRoutesManager current properties are not valid, could not find network");
                return false;
            }

            var instances = _connectivityMonitor.GetNetKindConfig();
            //Doing that loop verification in case of network reset, vpn start might start first and then the network.
            bool networkExists = false;
            // Only the first instance whose interface names contain the cached name is examined;
            // every branch inside breaks, so later instances are never tried.
            foreach (var instance in instances)
            {
                // Interface names are compared without regard to case.
                if (instance.GetInterfaceNames().Contains(_netWrapper.GetInterfaceName(), StringComparer.OrdinalIgnoreCase))
                {
                    var currentNetworkInterface = GetConnectivityMonitor().FindNetworkInterface(instance);

                    if (currentNetworkInterface == null)
                    {
                        break;
                    }

                    if (currentNetworkInterface.OperationalStatus != OperationalStatus.Up)
                    {
                        break;
                    }

                    // The adapter counts as still present only if its gateway, IP and index all
                    // match the cached values, so a changed gateway alone triggers an update.
                    if (!NetworkInterfaceHelper.MatchesPartialConfig(currentNetworkInterface,
                            _netWrapper.GetGateway(), _netWrapper.GetIp(),
                            _netWrapper.GetInterfaceIndex()))
                    {
                        break;
                    }
                    networkExists = true;
                    break;
                }
            }

            return networkExists;
        }

        /// <summary>
        /// Check whether the default adapter network was already timed out, or was changed and update the network config when neccessary.
        /// </summary>
        /// <returns>True if the network config was updated</returns>
        public bool UpdateNetworkDetails()
        {
            try
            {
                lock (_lock)
                {
                    // The default adapter is read before the connectivity check so the current
                    // details are logged even when no update follows.
                    var curDefaultAdaptConfig = NetworkInterfaceHelper.GetDefaultAdapterInformation();

                    Log.Info($"Current physical network details: {curDefaultAdaptConfig}");

                    if (CurrentAdapterExistsAndConnected())
                    {
                        Log.Info($"Network {_netWrapper.GetInterfaceName()} is still connected, no need to update physical network configuration");
                        return false;
                    }

                    // This repeats the null check inside CurrentAdapterExistsAndConnected, so a
                    // missing monitor ends here with false and the cached details stay unchanged.
                    if (_connectivityMonitor == null)
                    {
                        Log.Info("ConnectivityMonitor is not set, could not find network");
                        return false;
                    }

                    Log.Info($"Network {_netWrapper.GetInterfaceName()} is missing. Updating physical network configuration");

                    // Update the underlying network interface configuration.
                    _netWrapper.SetIp(curDefaultAdaptConfig.Ip);
                    _netWrapper.SetGateway(curDefaultAdaptConfig.Gateway);
                    _netWrapper.SetInterfaceIndex(curDefaultAdaptConfig.IfIndex);
                    _netWrapper.SetInterfaceName(_connectivityMonitor.RemapAdapterNameToName(curDefaultAdaptConfig.Name));

                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Warn(e, "Exception (intercepted) in UpdateNetworkDetails");
            }
            return false;
        }

        /// <summary>
        /// Returns true if the cached adapter (by Index) is missing or its first IPv4 no longer matches the cached IP.
        /// </summary>
        public bool HasCachedAdapterChanged()
        {
            try
            {
                lock (_lock)
                {
                    if (!_netWrapper.AreAdapterPropertiesValid())
                    {
                        Log.Info("Cached adapter info is not valid, treating as changed");
                        return true;
                    }

                    var cachedIndex  = _netWrapper.GetInterfaceIndex();
                    var cachedIp     = _netWrapper.GetIp();
                    var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

                    NetworkInterface currentAdapter = null;
                    // Adapters are matched by IPv4 index only; an adapter without IPv4 properties
                    // can never match.
                    foreach (var nic in networkInterfaces)
                    {
                        var v4props = nic.GetIPProperties()?.GetIPv4Properties();
                        if (v4props != null && v4props.Index == cachedIndex)
                        {
                            currentAdapter = nic;
                            break;
                        }
                    }

                    if (currentAdapter == null)
                    {
                        Log.Info($"Cached adapter (index={cachedIndex}, IP={cachedIp}) is gone");
                        return true;
                    }

                    if (currentAdapter.OperationalStatus != OperationalStatus.Up)
                    {
                        Log.Info($"Cached adapter (index={cachedIndex}, name={currentAdapter.Name}, IP={cachedIp}) is {currentAdapter.OperationalStatus}");
                        return true;
                    }

                    var addrs = currentAdapter.GetIPProperties()?.UnicastAddresses;
                    if (addrs == null)
                    {
                        Log.Info($"Cached adapter (index={cachedIndex}) has no addresses");
                        return true;
                    }

                    // The cached IP only needs to be among the adapter's IPv4 addresses, not the
                    // first one, so an adapter holding several addresses still matches.
                    bool ipMatches = addrs.Any(addr => addr.Address.AddressFamily == AddressFamily.InterNetwork &&
                                                       addr.Address.Equals(cachedIp));

                    if (!ipMatches)
                    {
                        // The current IPv4 addresses are gathered only for the log message and do
                        // not affect the result.
                        var currentIps = addrs.Where(addr => addr.Address.AddressFamily == AddressFamily.InterNetwork)
                                              .Select(addr => addr.Address.ToString());
                        Log.Info($"Cached adapter (index={cachedIndex}) IP changed from {cachedIp} to [{string.Join(", ", currentIps)}]");
                    }

                    return !ipMatches;
                }
            }
            catch (Exception e)
            {
                Log.Warn(e, "Exception in HasCachedAdapterChanged, treating as changed");
                return true;
            }
        }

        /// <summary>
        /// Clear physical network details of @_netWrapper.
        /// </summary>
        public void FlushRoutes()
        {
            _netWrapper.Clear();
        }

        /// <summary>
        /// Getter for the validity of @_netWrapper's adapter properties.
        /// </summary>
        public bool AreRoutesValid() => _netWrapper.AreAdapterPropertiesValid();

        /// <summary>
        /// Getter for @_netWrapper.InterfaceName
        /// </summary>
        public string GetNetworkName() => _netWrapper.GetInterfaceName();

        /// <summary>
        /// Getter for @_netWrapper.Ip
        /// </summary>
        public IPAddress GetCachedIp() => _netWrapper.GetIp();

        /// <summary>
        /// Getter for @_netWrapper.InterfaceIndex
        /// </summary>
        public int GetCachedIndex() => _netWrapper.GetInterfaceIndex();

        /// <summary>
        /// Getter for @_netWrapper.Gateway
        /// </summary>
        public IPAddress GetGatewayIp() => _netWrapper.GetGateway();


        /// <summary>
        /// Checks the IP against the stored network details.
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="check">check if value is local or don't care param is not set to true</param>
        public bool AddRoute(string ip, bool check = false)
        {
            try
            {
                return _netWrapper.CheckIPIsValid(IPAddress.Parse(ip), check: check);
            }
            catch (FormatException e)
            {
                Log.Info("failed to parse IP Address. " + e.Message);
                return false;
            }

        }

        /// <summary>
        /// Checks the IP against the stored network details.
        /// </summary>
        /// <param name="ip"> ip address to be checked </param>
        /// <param name="check">check if value is local or don't care param is not set to true</param>
        public bool AddRoute(IPAddress ip, bool check = false)
        {
            return _netWrapper.CheckIPIsValid(ip, check: check);
        }

        public void ResolveHostAddresses(string host, ref List<IPAddress> outIpList)
        {
            var hostName = host.DropStart(new[] { "http://", "https://" }).Split(":")[0];
            IPAddress[] swgAddressArr = Array.Empty<IPAddress>();
            // Resolution is attempted with a retry count of 2; onRetry returning true keeps
            // retrying, and onFinalError returning false marks the last failure.
            Retries.InvokeWithRetries(() => swgAddressArr = CustomDnsClient.Resolve(hostName).ToArray(), 2, onRetry: (e) =>
            {
                Log.Warn("IpRouteManagerService: Failed to resolve address for Hostname: " + hostName);
                return true;
            }, onFinalError: (e) =>
            {
                Log.Error("IpRouteManagerService: All attempts to resolve address failed for Hostname: " + hostName);
                return false;
            });

            // If every attempt failed, swgAddressArr is still empty here.
            Log.Info("SWG: resolved IP address --> " + string.Join(", ", swgAddressArr.Select(address => address.ToString())));

            foreach (var swgAddress in swgAddressArr)
            {
                // The result of the check is ignored; every resolved address is added to outIpList
                // whether or not it passes.
                AddRoute(swgAddress, check: true);
                outIpList.Add(swgAddress);
            }
        }

        public bool IsReachable(string ip)
        {
            // A malformed ip string throws FormatException here, unlike AddRoute(string).
            return new ReachabilityChecker().IsReachable(IPAddress.Parse(ip));
        }
    }
}
