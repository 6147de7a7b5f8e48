/*
 * Turns IPv6 off on the machine's default network adapters while at least one caller has asked for
 * it. Requests are counted: the first Enable subscribes to address-change notifications and runs
 * one pass at once, and the Disable that brings the count back to zero unsubscribes. Each pass
 * fetches the default adapters, claims them by ID in a shared set so overlapping passes skip
 * adapters already in work, disables IPv6 on each claimed adapter through the adapter controller,
 * and then releases its claims. Failures are logged rather than thrown from Enable, Disable,
 * SetIsEnabled and TryDisableOnDefaultAdapters.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using Feature.Toggles;
using Ipv6Management;
using NLog;
using DorlaTor.Core;

namespace Ipv6Control;

public class Ipv6Disabler : IFeatureToggle
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Guards the request counter together with the subscribe and unsubscribe that go with it.
    /// </summary>
    private readonly object _lockObj = new object();
    
    private readonly object _adapterProcessingLock = new object(); // Lock for atomic transition from default to processing
    /// <summary>
    /// IDs claimed by a running pass; an ID stays here only from its claim until the finally block
    /// of that same pass.
    /// </summary>
    private readonly HashSet<string> _processingAdapterIds = new HashSet<string>();

    public Ipv6Disabler()
    {
        _networkDisableIpv6 = new Ipv6NicController();
    }

    /// <summary>
    /// Virtual so a subclass can supply a different controller; every adapter call in
    /// DisableIpv6OnAdapters goes through this method.
    /// </summary>
    protected virtual INetworkDisableIpv6 GetAdapterController()
    {
        return _networkDisableIpv6;
    }
    
    public void Enable()
    {
        SetIsEnabled(true);
    }

    public void Disable()
    {
        SetIsEnabled(false);
    }
    
    public bool GetIsEnabled()
    {
        lock (_lockObj)
        {
            return _disableIpv6 > 0;
        }
    }
    
    /// <summary>
    /// Example: Enable, Enable, Disable leaves the count at 1, so IPv6 stays disabled and the
    /// handler stays subscribed; a Disable at count 0 is ignored instead of going negative.
    /// </summary>
    public void SetIsEnabled(bool value)
    {
        try
        {
            lock (_lockObj)
            {
                if (value)
                {
                    _disableIpv6++;
                    if (_disableIpv6 == 1)
                    {
                        Log.Info("Disabling IPv6");
                        NetworkChange.NetworkAddressChanged += OnNetworkAdapterStateChange;
                        // The first pass runs at once while _lockObj is held, so a concurrent
                        // GetIsEnabled or SetIsEnabled waits until it finishes.
                        OnNetworkAdapterStateChange(null, null);
                    }
                }
                else if (_disableIpv6 > 0)
                {
                    _disableIpv6--;
                    if (_disableIpv6 == 0)
                    {
                        Log.Info("Enabling IPv6");
                        // Reaching zero only unsubscribes; this branch makes no adapter call, so
                        // adapters already handled are not changed here.
                        NetworkChange.NetworkAddressChanged -= OnNetworkAdapterStateChange;
                    }
                }
            }
        }
        catch (Exception e)
        {
            Log.Error(e, $"Exception in IPv6 disabler setter. Value={value}");
        }
    }
    
    /// <summary>
    /// Processes IPv6 disabling for all default network adapters.
    /// Uses atomic transition from default to processing to prevent race conditions
    /// when multiple threads handle network adapter changes concurrently.
    /// </summary>
    private void OnNetworkAdapterStateChange(object sender, EventArgs e)
    {
        // Logging here keeps a failing pass from propagating to whoever raised
        // NetworkAddressChanged; on the first call from SetIsEnabled the counter and subscription
        // are already updated by then.
        try
        {
            HandleNetworkAdapterStateChange();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Exception in AddressChangeHandler");
        }
    }
    
    /// <summary>
    /// Runs one pass whatever the request count is. It returns false only if the pass itself
    /// throws; a failure on a single adapter is logged in DisableIpv6OnAdapters and still gives
    /// true.
    /// </summary>
    public bool TryDisableOnDefaultAdapters()
    {
        try
        {
            HandleNetworkAdapterStateChange();
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "DisableIPv6OnDefaultAdapters failed with exception");
            return false;
        }
    }

    private void HandleNetworkAdapterStateChange()
    {
        var networkAdapters = GetDefaultAdapters();
        if (networkAdapters == null || networkAdapters.Length == 0)
        {
            Log.Trace("No default network adapters found");
            return;
        }

        // Atomically filter and mark adapters for processing.
        // Using a lock here ensures that checking-whether-processing-then-atomically-add-to-adapters-being-processed is an atomic operation,
        // preventing race conditions where two events could both see an adapter as
        // not processing and both claim it for processing.
        var adaptersToProcess = new List<INetworkAdapter>();
        try
        {
            lock (_adapterProcessingLock)
            {
                foreach (var adapter in networkAdapters)
                {
                    // Only try to add adapters that don't have an ID (edge case) or aren't already being processed
                    if (string.IsNullOrEmpty(adapter.Id) || _processingAdapterIds.Add(adapter.Id))
                    {
                        // An adapter whose ID appears twice in one array is claimed once, because
                        // the second Add returns false.
                        adaptersToProcess.Add(adapter);
                    }
                }
            }

            if (adaptersToProcess.Count == 0)
            {
                Log.Trace("IPv6 NetworkAddressChanged suppressed: all default adapters already being processed");
                return;
            }

            Log.Info("Disabling IPv6 on {Count} default network adapter(s)", adaptersToProcess.Count);
            DisableIpv6OnAdapters(adaptersToProcess);
        }
        finally
        {
            // Adapter processing complete
            // Remove from being processed
            lock (_adapterProcessingLock)
            {
                // Only adapters this pass claimed are released, so IDs held by an overlapping pass
                // stay claimed until that pass ends.
                foreach (var adapter in adaptersToProcess)
                {
                    if (!string.IsNullOrEmpty(adapter.Id))
                    {
                        _processingAdapterIds.Remove(adapter.Id);
                    }
                }
            }
        }
    }

    private void DisableIpv6OnAdapters(IEnumerable<INetworkAdapter> adapters)
    {
        // Each adapter is tried on its own so one failure does not stop the rest.
        foreach (var adapter in adapters)
        {
            try
            {
                Log.Trace("Disabling IPv6 on adapter: {AdapterName} (ID: {AdapterId})", adapter.Name, adapter.Id);
                GetAdapterController().DisableIpv6(adapter);
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Failed to disable IPv6 on adapter {AdapterName}", adapter.Name);
            }
        }
    }

    /// <summary>
    /// Virtual like GetAdapterController; a null or empty result ends the pass before any claim is
    /// made.
    /// </summary>
    protected virtual INetworkAdapter[] GetDefaultAdapters()
    {
        return NetworkInterfaceHelper.GetAllDefaultNetworkAdapters();
    }

    #region Private Members
    private readonly INetworkDisableIpv6 _networkDisableIpv6;
    /// <summary>
    /// Count of outstanding disable requests, read and changed only under _lockObj.
    /// </summary>
    private int _disableIpv6; //IPv6 disabled if > 0
    
    #endregion
}
