/*
 * Keeps a lock-guarded list of host routes that all share one local address, gateway, interface
 * index and network id, and installs or removes each one on the system through the injected
 * INetworkChecker via RouteEntry.AddRoute and RouteEntry.RemoveRoute. Routes are added and removed
 * one address at a time. Changing any shared setting re-installs every existing entry with the new
 * values, either at once or, between BeginTransaction and EndTransaction, once at the end. Entries
 * whose IsEnabled is false can be dropped in bulk by PruneRoutes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using NLog;
using NetworkChecks;
using NetworkDefaults;
using NetworkRouting;

namespace Routing
{
    public class RouteTable
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Guards the entry list, the shared settings and the batch flags; every public member
        /// except Addresses takes it, and ApplyChanges runs while it is held.
        /// </summary>
        private readonly object                  _entriesLock = new object();
        private readonly INetworkChecker         _routingService;
        private readonly List<RouteEntry>        _entries    = new List<RouteEntry>();
        private          IPAddress?              _address;
        /// <summary>
        /// -1 marks an unset interface index, which IsReady treats as missing.
        /// </summary>
        private          int                     _interfaceIndex  = -1;
        private          IPAddress?              _gateway;
        private          string?                 _networkId;
        private          bool                    _hasPendingChanges;
        /// <summary>
        /// While true, setters only raise _hasPendingChanges instead of rewriting routes;
        /// BeginTransaction sets it and EndTransaction clears it.
        /// </summary>
        private          bool                    _inBatchMode;

        /// <summary>
        /// Builds a new list on each read, in the order the routes were added.
        /// </summary>
        public List<IPAddress> Addresses => _entries.Select(input => input.Address).ToList();

        public RouteTable(INetworkChecker routingService)
        {
            _routingService = routingService;
        }

        /// <summary>
        /// True only when all four shared settings are present: non-null address and gateway, an
        /// interface index other than -1 and a non-empty network id. The setters do not check this
        /// before re-applying routes.
        /// </summary>
        public bool IsReady
        {
            get
            {
                lock (_entriesLock)
                    return _address != null && _gateway != null && _interfaceIndex != -1 && !string.IsNullOrEmpty(_networkId);
            }
        }

        public IPAddress? LocalAddress
        {
            get
            {
                lock (_entriesLock) 
                    return _address;
            }
            set
            {
                lock (_entriesLock)
                {
                    // Assigning an unchanged value does nothing; a change re-installs every
                    // existing route, or is deferred while a transaction is open.
                    if (_address != value)
                    {
                        _address = value;
                        ApplyChangesIfNeeded();
                    }
                }
            }
        }

        public IPAddress? Gateway
        {
            get
            {
                lock (_entriesLock) 
                    return _gateway;
            }
            set
            {
                lock (_entriesLock)
                {
                    // Same change-then-apply rule as LocalAddress.
                    if (_gateway != value)
                    {
                        _gateway = value;
                        ApplyChangesIfNeeded();
                    }
                }
            }
        }

        public int InterfaceIndex
        {
            get
            {
                lock (_entriesLock) 
                    return _interfaceIndex;
            }
            set
            {
                lock (_entriesLock)
                {
                    if (_interfaceIndex != value)
                    {
                        _interfaceIndex = value;
                        ApplyChangesIfNeeded();
                    }
                }
            }
        }

        public string NetworkId
        {
            get
            {
                lock (_entriesLock) return _networkId;
            }
            set
            {
                lock (_entriesLock)
                {
                    if (_networkId != value)
                    {
                        _networkId = value;
                        ApplyChangesIfNeeded();
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when a new entry was installed on the system and recorded. It returns
        /// false for null or IPAddress.Any, for an address already in the table whatever its mask,
        /// or when RouteEntry.AddRoute fails.
        /// </summary>
        public bool AddRoute(IPAddress? address, IPAddress? mask = null, bool isBypass = false)
        {
            if (address == null)
                return false;

            if (address == IPAddress.Any)
                return false;

            // RemoveRoute compares masks exactly, so a route added without a mask must be removed
            // with this same default value, or through RemoveRouteByAddress.
            mask = mask ?? IpAddressDefaults.GetBroadcastAddress();

            lock (_entriesLock)
            {
                if (_entries.Find(entry => EntryHasAddress(entry, address)) != null)
                {                    
                    return false;
                }

                // The entry takes the table's current settings with the same field mapping
                // ApplyChanges uses, so later setting changes keep it consistent; isBypass becomes
                // IsEnabled, which decides whether PruneRoutes keeps it.
                var routeEntry = new RouteEntry();
                routeEntry.Address = address;
                routeEntry.Gateway = _address;
                routeEntry.InterfaceAddress = _gateway;
                routeEntry.Netmask = mask;
                routeEntry.InterfaceIndex = _interfaceIndex;
                routeEntry.NetworkId = _networkId;
                routeEntry.IsEnabled = isBypass;

                // Only a route the system accepted is stored, so a failed install leaves no entry
                // behind.
                if (routeEntry.AddRoute(_routingService))
                {
                    _entries.Add(routeEntry);
                    _logger.Info($"Created route: {routeEntry}");
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Looks up the first entry with the address, then also requires its netmask to equal mask.
        /// A mask mismatch, a failed system removal or an unknown address all return false and
        /// leave the list unchanged.
        /// </summary>
        public bool RemoveRoute(IPAddress? address, IPAddress mask)
        {
            if (address == null || mask == null)
                return false;

            if (address == IPAddress.Any)
                return false;

            lock (_entriesLock)
            {
                var i = _entries.FindIndex(entry => EntryHasAddress(entry, address));
                if (i == -1)
                    return false;

                var entry = _entries[i];
                if (entry.Address.Equals(address) && entry.Netmask.Equals(mask) && entry.RemoveRoute(_routingService))
                {
                    try
                    { 
                        _entries.RemoveAt(i);
                        return true;
                    }
                    catch (Exception e)
                    {
                        _logger.Warn(e, $"Unexpected exception in _entries.RemoveAt({i})");
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Works like RemoveRoute but ignores the netmask.
        /// </summary>
        public bool RemoveRouteByAddress(IPAddress? address)
        {
            if (address == null)
                return false;

            if (address == IPAddress.Any)
                return false;

            lock (_entriesLock)
            {
                var i = _entries.FindIndex(entry => EntryHasAddress(entry, address));
                if (i == -1)
                    return false;
                if (_entries[i].RemoveRoute(_routingService))
                {
                    try
                    {
                        _entries.RemoveAt(i);
                        return true;
                    }
                    catch (Exception e)
                    {
                        _logger.Warn(e, $"Unexpected exception in _entries.RemoveAt({i})");
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Removes from the system every entry whose IsEnabled is false, then drops those entries
        /// from the list whether or not the system removal succeeded; entries added with isBypass
        /// true stay.
        /// </summary>
        public void PruneRoutes()
        {
            lock (_entriesLock)
            {
                foreach (var entry in _entries)
                {
                    if (!entry.IsEnabled)
                        entry.RemoveRoute(_routingService);
                }

                _entries.RemoveAll(entry => !entry.IsEnabled);
            }
        }

        /// <summary>
        /// A second call before EndTransaction clears the pending flag, so changes made since the
        /// first call are applied at EndTransaction only if more changes follow.
        /// </summary>
        public void BeginTransaction()
        {
            lock (_entriesLock)
            {
                _inBatchMode = true;
                _hasPendingChanges = false;
            }
        }

        /// <summary>
        /// Does nothing outside a batch. Otherwise it leaves batch mode and re-applies routes once
        /// if any setter changed a value; for example, setting both address and gateway inside one
        /// transaction rewrites each route once instead of twice.
        /// </summary>
        public void EndTransaction()
        {
            lock (_entriesLock)
            {
                if (!_inBatchMode) return;

                _inBatchMode = false;

                if (_hasPendingChanges)
                {
                    ApplyChanges();
                    _hasPendingChanges = false;
                }
            }
        }

        /// <summary>
        /// Callers hold _entriesLock, so the flag check and any rewrite happen together with the
        /// setting change.
        /// </summary>
        private void ApplyChangesIfNeeded()
        {
            if (!_inBatchMode)
            {
                ApplyChanges();
                return;
            }
              
            _hasPendingChanges = true;
        }

        /// <summary>
        /// Each entry is removed from the system before its fields change, so removal uses the old
        /// settings, then it is re-added with the new ones. The results of both calls are ignored,
        /// so an entry stays in the list even if re-adding fails.
        /// </summary>
        private void ApplyChanges() 
        {
            foreach (var entry in _entries)
            {
                entry.RemoveRoute(_routingService);
                entry.Gateway = _address;
                entry.InterfaceAddress = _gateway;
                entry.InterfaceIndex = _interfaceIndex;
                entry.NetworkId = _networkId;
                entry.AddRoute(_routingService);
            }
        }

        /// <summary>
        /// Null-tolerant match used by the add and remove lookups; addresses are compared by value
        /// through Equals.
        /// </summary>
        private bool EntryHasAddress(RouteEntry? entry, IPAddress address)
        {
            if (entry == null)
                return false;
            if (entry.Address == null)
                return false;
            return entry.Address.Equals(address);
        }
    }
}
