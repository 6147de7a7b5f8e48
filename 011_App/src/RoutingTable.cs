/*
 * Tracks the routes this process installs through RouteUtils and keeps them in line with one
 * shared set of values: interface address, gateway, interface index and network id. New entries
 * copy those values when they are created. Changing any of the values deletes and reinstalls every
 * tracked entry with the new values. Between BeginTransaction and EndTransaction, a change only
 * marks the table dirty, so that a single reinstall happens at the end. Every public member takes
 * _lock, so the shared values and the entry list change together. Removing an entry from the list
 * hands the route over: later reinstalls and RemoveAllRoutes no longer touch it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.CompilerServices;
using NLog;
using DorlaTor.Core.Network;
using DorlaTor.Core.Network.Lib;
using DorlaTor.Core.Win32.IpHelpers;
using Ace;

public class RoutingTable
{
    private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

    private readonly object _lock = new object();
    private readonly RouteUtils _ipHelper = new RouteUtils();
    /// <summary>
    /// Routes this table still manages. An address appears at most once, because UpdateRoute
    /// refuses duplicates.
    /// </summary>
    private readonly List<RouteEntry> _entries = new List<RouteEntry>();

    private IPAddress _addressMask = null;
    private int _interfaceIndex = -1;
    private IPAddress _gateway = null;
    private string _networkId = null;
    private bool _transaction = false;
    private bool _isDirty = false;

    public bool IsAddressMaskSet()
    {
        lock (_lock)
        {
            // Despite the name, this is true only when all four shared values are set, with null
            // and -1 meaning unset.
            return _gateway != null && _addressMask != null && _interfaceIndex != -1 && !string.IsNullOrEmpty(_networkId);
        }
    }

    public IPAddress InterfaceAddress()
    {
        lock (_lock)
        {
            return _addressMask;
        }
    }

    public void SetAddressMask(IPAddress addressMask)
    {
        lock (_lock)
        {
            // IPAddress does not overload !=, so this compares references. A new instance holding
            // the same address still counts as a change and triggers a full reinstall.
            if (_addressMask != addressMask)
            {
                _addressMask = addressMask;
                ApplyChangesIfNeeded();
            }
        }
    }

    public IPAddress Gateway
    {
        get
        {
            lock (_lock)
            {
                return _gateway;
            }
        }
    }

    public void SetGateway(IPAddress gateway)
    {
        lock (_lock)
        {
            if (_gateway != gateway)
            {
                _gateway = gateway;
                ApplyChangesIfNeeded();
            }
        }
    }

    public int InterfaceIndex()
    {
        lock (_lock)
        {
            return _interfaceIndex;
        }
    }

    public void SetInterfaceIndex(int value)
    {
        lock (_lock)
        {
            if (_interfaceIndex != value)
            {
                _interfaceIndex = value;
                ApplyChangesIfNeeded();
            }
        }
    }

    public string NetworkId
    {
        get
        {
            lock (_lock)
            {
                return _networkId;
            }
        }

        set
        {
            lock (_lock)
            {
                if (_networkId != value)
                {
                    _networkId = value;
                    ApplyChangesIfNeeded();
                }
            }
        }
    }

    public bool UpdateRoute(IPAddress address, IPAddress mask = null, bool reInstallable = false)
    {
        if (address == null)
        {
            return false;
        }
        if (Equals(address, IPAddress.Any))
        {
            return false;
        }

        // A null mask falls back to NetworkInterfaceUtils.GetAddressFamilyMask(). The mask, like
        // the reinstallable flag, belongs to the entry and is not reset by later reinstalls.
        mask = mask ?? NetworkInterfaceUtils.GetAddressFamilyMask();

        lock (_lock)
        {
            // An address that is already tracked is left as it is, even if the mask differs, and
            // the call reports false.
            if (_entries.Find(entry=>CompareAddress(entry, address))!=null)
            {
                return false;
            }

            var entry = new RouteEntry()
            {
                Address = address
            };
            entry.SetInterfaceAddress(_addressMask);
            entry.SetGateway(_gateway);
            entry.SetMask(mask);
            entry.SetInterfaceIndex(_interfaceIndex);
            entry.NetworkId = _networkId;
            entry.SetReinstallable(reInstallable);

            // The entry is tracked only if it was applied. A failed entry is logged and dropped.
            if (entry.ApplyChanges(_ipHelper))
            {
                _entries.Add(entry);
                log.Info($"Created route: {entry.ToString()}");
                return true;
            }
            else
            {
                log.Info($"Failed to create route: {entry.ToString()}");
            }
        }
        return false;
    }

    public bool UpdateRouteAndTakeOwnership(IPAddress address, IPAddress mask)
    {
        if (address == null || mask == null)
        {
            return false;
        }

        if (Equals(address, IPAddress.Any))
        {
            return false;
        }
        
        lock (_lock)
        {
            var index = _entries.FindIndex(entry=>CompareAddress(entry,address));
             

            if (index == -1)
            {
                return false;
            }
            else
            {
                var entry = _entries[index];
                // Both the address and the mask must match the tracked entry. For example, the
                // same address with a different mask returns false and leaves the entry managed.
                if (entry.Address.Equals(address) && entry.GetMask().Equals(mask))
                {
                    if (entry.Update(_ipHelper))
                    {
                        //Owned by VPN Client, remove it fromt the list of things to delete
                        try
                        {
                            _entries.RemoveAt(index);
                            return true;
                        }
                        catch (Exception exp)                       
                        {
                            log.Warn(exp,$"Unexpected exception in _entries.RemoveAt({index})");
                        }
                    }
                }
                return false;
            }
        }
    }

    /// <summary>
    /// Delete entry, no matter who owns it
    /// </summary>
    public bool DeleteEntry(IPAddress address)
    {
        if (address == null)
        {
            return false;
        }
        if (Equals(address, IPAddress.Any))
        {
            return false;
        }

        lock (_lock)
        {
            // If Delete fails, the entry stays in the list, so RemoveAllRoutes or a later
            // reinstall will act on it again.
            var index = _entries.FindIndex(entry=>CompareAddress(entry,address));
            if (index == -1)
            {
                return false;
            }      
            else if (_entries[index].Delete(_ipHelper))
            {
                //Owned by VPN Client, remove it fromt the list of things to delete
                try
                {
                    _entries.RemoveAt(index);
                    return true;
                }
                catch (Exception exp)
                {
                    log.Warn(exp,$"Unexpected exception in _entries.RemoveAt({index})");
                }
            }
        }

        return false;
    }

    public void RemoveAllRoutes()
    {
        lock (_lock)
        {
            foreach (var entry in _entries)
            {
                if (!entry.WasDeleted())
                {
                    entry.Delete(_ipHelper);
                }
            }

            // Only entries that report WasDeleted are dropped. Entries whose deletion failed stay
            // tracked for a later attempt.
            _entries.RemoveAll(entry => entry.WasDeleted());
        }
    }

    public void BeginTransaction()
    {
        lock (_lock)
        {
            // Transactions are not counted: a second BeginTransaction just clears the dirty flag,
            // and the first EndTransaction ends the batch.
            _transaction = true;
            _isDirty = false;
        }
    }

    public void EndTransaction()
    {
        lock (_lock)
        {
            // With no open transaction this does nothing. With one, the reinstall runs only if a
            // setter changed a value in the meantime.
            if (_transaction)
            {
                _transaction = false;
                if (_isDirty)
                {
                    ApplyChanges();
                    _isDirty = false;
                }
            }
        }
    }

    private void ApplyChangesIfNeeded()
    {
        if (_transaction)
        {
            _isDirty = true;
        }
        else
        {
            ApplyChanges();
        }
    }

    private void ApplyChanges([CallerMemberName] string name = null)
    {
        InternalApplyChanges();
    }

    private void InternalApplyChanges()
    {
        // Runs under the caller's lock. Each route is deleted while it still holds its old values,
        // then reapplied with the current shared ones. The mask and the reinstallable flag keep
        // their per-entry values. The result of ApplyChanges is not checked, so an entry that
        // fails to reinstall stays in the list.
        foreach (var entry in _entries)
        {
            entry.Delete(_ipHelper);
            entry.SetInterfaceAddress(_addressMask);
            entry.SetGateway(_gateway);
            entry.SetInterfaceIndex(_interfaceIndex);
            entry.NetworkId = _networkId;
            entry.ApplyChanges(_ipHelper);
        }
    }

    /// <summary>
    /// Compares by value through IPAddress.Equals. A null entry or a null entry address never
    /// matches.
    /// </summary>
    private bool CompareAddress(RouteEntry entry, IPAddress address)
    {
        if (entry == null)
        {
            return false;
        }

        if (entry.Address == null)
        {
            return false;
        }

        return entry.Address.Equals(address);
    }
}
