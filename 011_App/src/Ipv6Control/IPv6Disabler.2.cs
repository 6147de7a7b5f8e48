/*
 * Reference-counts requests to turn IPv6 off. The first Disable subscribes to network address
 * change notifications and runs an immediate pass that disables IPv6 on each default adapter. Each
 * later address change repeats that pass while the count stays above zero. Enable decrements the
 * count, and the last one only unsubscribes; it makes no call to turn IPv6 back on. All count
 * changes happen under _syncLock.
 */
using NLog;
using System;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices.ComTypes;
using Network = NETWORKLIST.INetwork;
using NetworkConstants = NETWORKLIST.NLM_NETWORK_CATEGORY;
using INetworkListManager = NETWORKLIST.INetworkListManager;
using DorlaTor.Core;
using DorlaTor.Core.Misc;

namespace Ipv6Control
{
    public class Ipv6Disabler : IIpv6Control
    {
        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();
        
        private readonly object _syncLock = new object();
        /// <summary>
        /// Number of Disable calls not yet matched by Enable; it never goes below zero.
        /// </summary>
        private int _disablersCount;

        public bool IsDisabled
        {
            get
            {
                lock (_syncLock)
                {
                    return _disablersCount > 0;
                }
            }
            set
            {
                try
                {
                    lock (_syncLock)
                    {
                        if (value)
                        {
                            _disablersCount += 1;
                            // Only the step from 0 to 1 subscribes. For example, two Disable calls
                            // followed by one Enable leave the count at 1 with the handler still
                            // subscribed.
                            if (_disablersCount == 1)
                            {
                                _logger.Info("Disabling IPv6");
                                NetworkChange.NetworkAddressChanged += AddressChangeHandler;
                                // The first pass runs synchronously inside the lock, so adapters
                                // present now are handled without waiting for a change event.
                                AddressChangeHandler(null, null);
                            }
                        }
                        else
                        {
                            // Enable at count zero does nothing, which keeps the count from going
                            // negative.
                            if (_disablersCount > 0)
                            {
                                _disablersCount -= 1;
                                if (_disablersCount == 0)
                                {
                                    _logger.Info("Enabling IPv6");
                                    NetworkChange.NetworkAddressChanged -= AddressChangeHandler;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Setter errors are logged and not passed to the caller, so IsDisabled may not
                    // reflect a failed change.
                    _logger.Error(e, $"Exception in IPv6 disabler setter. Value={value}");
                }
            }
        }

        public Ipv6Disabler()
        {
        }
        
        /// <summary>
        /// Called both directly and as the address-change callback; exceptions are caught so a
        /// failing pass is only logged.
        /// </summary>
        private void AddressChangeHandler(object sender, EventArgs a)
        {
            try
            {
                this.DisableOnDefaultAdapters();
            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception in AddressChangeHandler");
            }
        }

        /// <summary>
        /// Returns true when no default adapter is found and when individual adapters fail, which
        /// are logged as warnings. It returns false only if the adapter lookup or setup throws.
        /// </summary>
        public bool DisableOnDefaultAdapters()
        {
            try
            {
                NetworkInterface[] defaultInterfaces = NetworkInterfaceHelper.GetAllDefaultNetworkAdapters();
                if (defaultInterfaces == null || defaultInterfaces.Length == 0)
                {
                    _logger.Info("No default network adapters found");
                    return true;
                }

                _logger.Info($"Found {defaultInterfaces.Length} default network adapter(s)");

                // One AdapterIpv6Disabler instance is reused for every adapter in this pass.
                var tcpIpService = new AdapterIpv6Disabler();
                foreach (var networkInterface in defaultInterfaces)
                {
                    try
                    {
                        _logger.Debug($"Disabling IPv6 on adapter: {networkInterface.Name} (ID: {networkInterface.Id})");
                        tcpIpService.DisableIPv6ForAdapter(networkInterface);
                    }
                    catch (Exception e)
                    {
                        _logger.Warn(e, $"Failed to disable IPv6 on adapter {networkInterface.Name}");
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                _logger.Error(e, "DisableIPv6OnDefaultAdapters failed with exception");
                return false;
            }
        }

        public void Enable()
        {
            this.IsDisabled = false;
        }

        public void Disable()
        {
            this.IsDisabled = true;
        }
    }
}
