/*
 * Turns IPv6 off on one network adapter by unbinding the ms_tcpip6 component through NetCfgHelper,
 * remembers that adapter's name, and later binds the component again on the adapter found by that
 * name. ReenableIpv6 does nothing until a DisableIpv6 call has succeeded. Both methods hold the
 * same lock, so the stored name and the bind changes never interleave. ModifyTcpIpv6 returns a
 * bool that decides whether the name is stored or cleared.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using NetCfg;
using NLog;
using Zenrora.Service.Implementation.FixDisabledIPv6;
using DorlaTor.Core;

namespace Ipv6Management
{
    public class Ipv6NicController : FixDisabledIPv6RecoveryBase, Ipv6Control.IIpv6Controller
    {
        private static readonly Logger _logger;
        /// <summary>
        /// Name of the adapter this instance unbound IPv6 from; null means there is nothing to
        /// restore. Only one name is kept, so a later successful disable on another adapter
        /// replaces it.
        /// </summary>
        private string _nicWithDisabledIpv6;
        private readonly object _nicWithDisabledIpv6Lock;

        public void DisableIpv6(INetworkAdapter a)
        {
            lock (_nicWithDisabledIpv6Lock)
            {
                _logger.Info("IPv6 on NIC " + a.Name + " - disabling...");
                var result = ModifyTcpIpv6(a, false);
                if (result)
                {
                    // Set only on success, so a refused or failed unbind leaves any earlier name
                    // unchanged.
                    _nicWithDisabledIpv6 = a.Name;
                }
            }
        }

        public void ReenableIpv6()
        {
            lock (_nicWithDisabledIpv6Lock)
            {
                if (_nicWithDisabledIpv6 == null)
                {
                    return;
                }

                // The adapter is found again by its stored name instead of by a kept object.
                var modifiedNic = NetworkInterfaceHelper.GetInterfaceByName(_nicWithDisabledIpv6, 10, true);
                if (modifiedNic == null)
                {
                    _logger.Warn("NIC with disabled ipv6 - " + _nicWithDisabledIpv6 + " - is missing");
                    // Returns with the name still stored, so a later call can try again.
                    return;
                }

                _logger.Info("IPv6 on NIC " + modifiedNic.Name + " - reenabling...");
                var result = ModifyTcpIpv6(modifiedNic, true);
                if (result)
                {
                    _nicWithDisabledIpv6 = null;
                    // Prefers a freshly read adapter with the same name, so the logged addresses
                    // reflect the state after the rebind; falls back to the adapter found above.
                    LogUnicastAddresses(NetworkInterfaceProvider.GetAllNetworkAdaptersFresh().FirstOrDefault(adapter => adapter.Name == modifiedNic.Name) ??
                                        modifiedNic);
                }
            }
        }

        private static bool ModifyTcpIpv6(INetworkAdapter adapter, bool enable)
        {
            var os = System.Environment.OSVersion.Version;

            // Only versions above 6.1 proceed: 6.1 has minor 1, which is not above 1, so it is
            // refused, while 6.2 or 10.0 pass.
            if (!(os.Major > 6 || os.Major == 6 && os.Minor > 1)) // 6.1 = Windows 7
            {
                _logger.Info("IPv6 on NIC " + adapter.Name + " - cannot modify on Windows 7 and lower.");
                return false;
            }

            if (enable == false)
            {
                // Addresses are logged before the unbind, while the adapter still reports them.
                LogUnicastAddresses(adapter);
            }

            try
            {
                using (var netInterface = new NetCfgHelper())
                {
                    netInterface.Initialize();

                    // The component is bound or unbound on the adapter's Id, not its name.
                    var succes = enable ?
                        netInterface.BindComponent("ms_tcpip6", adapter.Id) :
                        netInterface.UnbindComponent("ms_tcpip6", adapter.Id);
                    if (succes)
                    {
                        _logger.Info("IPv6 on NIC " + adapter.Name + " - has been successfully " + (enable ? "enabled" : "disabled"));
                        return true;
                    }

                    _logger.Warn("IPv6 on NIC " + adapter.Name + " - failed to " + (enable ? "enable" : "disable"));
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "IPv6 on NIC " + adapter.Name + " - failed to " + (enable ? "enable" : "disable"));
                return false;
            }
        }

        private static void LogUnicastAddresses(INetworkAdapter adapter)
        {
            // Any exception is logged as a warning, so logging never stops an enable or disable.
            // An address list with no IPv6 entries writes nothing.
            try
            {
                var unicastAddresses = adapter.UnicastAddresses;
                if (unicastAddresses == null)
                {
                    return;
                }

                var addresses = string.Join(", ", unicastAddresses.Where(address => address.Address.AddressFamily == AddressFamily.InterNetworkV6).Select(address => $"{address.Address}/{address.PrefixLength}"));
                if (!string.IsNullOrEmpty(addresses))
                {
                    _logger.Info("IPv6 on NIC " + adapter.Name + " - addresses: " + addresses);
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "IPv6 on NIC " + adapter.Name + " - failed to log addresses");
            }
        }

        public Ipv6NicController()
        {
            _nicWithDisabledIpv6Lock = new object();
        }

        static Ipv6NicController()
        {
            _logger = LogManager.GetCurrentClassLogger();
        }
    }
}
