/*
 * Turns IPv6 off on one adapter and later back on, remembering the adapter by name between the two
 * calls. Both public methods take the same lock, so a disable and a restore cannot interleave.
 * Only one adapter is tracked, and a second successful disable overwrites the first name.
 */
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using System;
using System.Net.NetworkInformation;

namespace NetworkConfig
{
    public class Ipv6NicController : NicControllerBase
    {
        private static ILogger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Null means there is nothing to restore; it is set only after a successful unbind.
        /// </summary>
        private string _turnedOffNic;
        private readonly object _lock = new object();

        public void DisableIpv6(NetworkInterface nic)
        {
            lock (_lock)
            {
                _logger.Info($"IPv6 on NIC {nic.Name} - disabling...");

                if (UpdateIpv6(nic, false))
                    _turnedOffNic = nic.Name;
            }
        }

        public void RestoreIpv6()
        {
            lock (_lock)
            {
                if (_turnedOffNic == null) return;

                var nic = NetworkInterfaceHelper.GetInterfaceByName(_turnedOffNic, 10, true);
                // The name is kept when the adapter is not found, so a later call can try again.
                if (nic == null)
                {
                    _logger.Warn($"NIC with disabled ipv6 - {_turnedOffNic} - is missing");
                    return;
                }

                _logger.Info($"IPv6 on NIC {nic.Name} - reenabling...");

                if (UpdateIpv6(nic, true))
                {
                    // The name is cleared only on success, so a failed re-enable can be retried.
                    _turnedOffNic = null;
                    FlushIpv6Dns(nic);
                }
            }
        }

        static bool UpdateIpv6(NetworkInterface networkInterface, bool enable)
        {
            // Versions below 6.2 stop here: 6.1 gives Major 6 and Minor 1 < 2, so it returns
            // false, while 6.2 or 10.0 go on.
            var os = Environment.OSVersion.Version;
            if (os.Major < 6 ||
                (os.Major == 6 && os.Minor < 2)) //windows 7 or lower
            {
                _logger.Info($"IPv6 on NIC {networkInterface.Name} - cannot modify on Windows 7 and lower.");
                return false; //no powershell cmdlet support
            }

            // On enable, the flush runs later in RestoreIpv6, and only if rebinding succeeded.
            if (!enable) //flush dns first on windows 8+
                FlushIpv6Dns(networkInterface);

            try
            {
                using (var p = new InterfaceConfigurator())
                {
                    p.DisableOut();

                    // The IPv6 protocol binding is switched by the adapter's Id, not its display
                    // name.
                    bool done = enable ? p.EnableBinding("ms_tcpip6", networkInterface.Id) : p.DisableBinding("ms_tcpip6", networkInterface.Id);
                    if (done)
                        _logger.Info($"IPv6 on NIC {networkInterface.Name} - has been successfully {(enable ? "enabled" : "disabled")}");
                    else
                        _logger.Warn($"IPv6 on NIC {networkInterface.Name} - failed to {(enable ? "enable" : "disable")}");
                    return done;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are reported as false, just like a refused binding change.
                _logger.Warn(ex, $"IPv6 on NIC {networkInterface.Name} - failed to {(enable ? "enable" : "disable")}");
                return false;
            }
        }

        static void FlushIpv6Dns(NetworkInterface networkInterface)
        {
            // The result of the netsh call is ignored, so a failed flush never blocks the binding
            // change.
            ProcessExtensions.TryExecute("cmd",
                new object[] { "/C", "chcp", "437", "&", "netsh", "interface", "ipv6", "delete destinationcache", new SecureString(networkInterface.Name, SecureString.ObfuscationMode.None, true, "") },
                out _, null, false, true, null, true, int.MaxValue, 1, false);
        }
    }
}
