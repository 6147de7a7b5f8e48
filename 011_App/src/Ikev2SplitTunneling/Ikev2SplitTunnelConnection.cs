/*
 * Manages an IKEv2 VPN connection that can send only chosen networks through the tunnel.
 * Destinations are parsed from the RasVPNConfig when the connection is built, and the tunnel entry
 * is created with an interface metric and, on newer Windows, stronger IPsec settings applied
 * through PowerShell. When the connection reports Connected with split tunneling active, the
 * default route on the VPN interface is deleted and one route per destination is added via the
 * interface's first unicast address. RemoveSplitTunnelRoutes reverses this, and any failure while
 * adding routes undoes them and reports a SplitTunnelingFailed error.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Sdp.Services;
using DorlaTor.Core.Sdp.Services.Patterns;
using DorlaTor.Core.Vpn;
using DorlaTor.Core.WebApiInterface;

namespace Ikev2SplitTunneling
{
    public class Ikev2SplitTunnelConnection : VpnConnectionBase
    {
        /// <summary>
        /// Interface metric used until SetRouteMetric changes it; a new value only reaches the
        /// tunnel if it is set before CreateTunnel builds the entry.
        /// </summary>
        public static readonly int DefaultMetric = 60;
        public static readonly Logger Log = LogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// Parsed destination networks, filled by LoadSplitTunnelDestinations and read both when
        /// routes are added and when they are removed.
        /// </summary>
        private readonly List<IPNetwork> _splitTunnelDestinations;
        private int _routeMetric;

        public int GetRouteMetric()
        {
            return _routeMetric;
        }

        public void SetRouteMetric(int value)
        {
            _routeMetric = value;
        }

        public override bool IsSplitTunnelingActive()
        {
            // An empty destination list still counts as active when the config flag is on; the
            // default route is then deleted on connect and no destination route is added.
            return (Config?.Ikev2SplitTunnelingEnabled ?? false) && _splitTunnelDestinations != null;
        }

        /// <summary>
        /// Replaces rather than appends: the list is cleared first, so a null config or a config
        /// with the flag not true leaves it empty. Entries that IPNetwork cannot parse are logged
        /// and skipped, so one bad entry does not drop the others.
        /// </summary>
        public void LoadSplitTunnelDestinations(RasVPNConfig rasVPNConfig)
        {
            _splitTunnelDestinations.Clear();
            if (rasVPNConfig?.Ikev2SplitTunnelingEnabled != true) return;
            if (rasVPNConfig?.Ikev2TunnelDestinations != null)
            {
                foreach (var dest in rasVPNConfig.Ikev2TunnelDestinations)
                {
                    if (IPNetwork.TryParse(dest, out IPNetwork ipNetwork))
                    {
                        _splitTunnelDestinations.Add(ipNetwork);
                    }
                    else
                    {
                        Log.Warn("Split tunnel destination is invalid: " + dest);
                    }
                }
            }
        }

        public Ikev2SplitTunnelConnection(SdpChannel sdpChannel, RasVPNConfig config, ConnectionContext connectionContext) : base(sdpChannel, config, connectionContext)
        {
            // The list must exist before LoadSplitTunnelDestinations runs, since that method
            // starts by clearing it.
            _splitTunnelDestinations = new List<IPNetwork>();
            _routeMetric = DefaultMetric;
            LoadSplitTunnelDestinations(config);
        }

        /// <summary>
        /// Deletes each destination route on the VPN interface, then restores a default route. If
        /// the interface, its index or a unicast address is missing, no route is touched and only
        /// an error is logged; base.RemoveSplitTunnelRoutes runs in every case.
        /// </summary>
        public override void RemoveSplitTunnelRoutes()
        {
            RouteUpdater splitTunnelingRoutes = new RouteUpdater();
            string error = null;

            NetworkInterface networkInterface = FindNetworkInterface();
            if (networkInterface == null)
            {
                error = $"Could not find the interface or the index of the interface for connection {Config?.Name ?? "null"}.";
            }
            else if (!NetworkInterfaceHelper.TryGetNetworkInterfaceIndex(networkInterface, out int networkInterfaceIndex))
            {
                error = $"Could not find the index of the interface {networkInterface.Description}.";
            }
            else if (networkInterface.GetIPProperties().UnicastAddresses.Count == 0)
            {
                error = $"Interface {networkInterface.Description} does not have a remote IP address associated for some reason.";
            }
            else
            {
                Log.Debug("Removing split tunneling routes...");
                foreach (var destination in _splitTunnelDestinations)
                {
                    splitTunnelingRoutes.DeleteOne(destination.Network, destination.Netmask, networkInterface.GetIPProperties().UnicastAddresses[0].Address, networkInterfaceIndex);
                }

                Log.Debug("Restoring default route...");
                splitTunnelingRoutes.AddDefault();
            }

            if (!string.IsNullOrWhiteSpace(error))
            {
                Log.Error("{0}. Split tunneling is not working correctly.", error);
            }

            base.RemoveSplitTunnelRoutes();
        }

        public override AService CreateServiceInstance()
        {
            return new IKEv2Service(GetIsConnectedFunc(), Config.NetworkId);
        }

        public override NetworkInterface FindNetworkInterface()
        {
            return NetworkInterfaceHelper.GetInterfaceByDescription(VpnEntryName, true, 20);
        }

        protected override VpnTunnel CreateTunnel(RasVPNConfig config, TunnelSession appData)
        {
            var entry = GetOSDependentConfig(config);

            // When a session is given, the entry is also recorded in its RasEntries.
            if (appData != null) appData.RasEntries.Add(entry);

            return entry;
        }

        private VpnTunnel GetOSDependentConfig(RasVPNConfig config)
        {
            // The last argument is false whenever split tunneling is active, and the entry name is
            // built with the "(IKEv2)" suffix.
            var entry = VpnTunnel.Create(config.Name, config.DomainName, TunnelProtocol.IKEv2, BuildEntryName("(IKEv2)"), !IsSplitTunnelingActive());

            // The interface metric is set only on OS versions at or above
            // MinimumVersionForInterfaceMetric; older versions skip this call.
            if (Environment.OSVersion.Version >= VpnConnectionBase.MinimumVersionForInterfaceMetric) entry.SetInterfaceMetric(GetRouteMetric());
            
            return entry;
        }

        protected override void ApplyCipherSuites(VpnTunnel entry)
        {
            // The PowerShell step runs only for version 6.2 and later (major above 6, or major 6
            // with minor above 1); 6.1 and older go straight to the base call. An exception is
            // logged as a warning and does not stop the base call.
            if (Environment.OSVersion.Version is Version currentVersion && (currentVersion.Major > 6 || (currentVersion.Major == 6 && currentVersion.Minor > 1)))
            {
                try
                {
                    SetIPSecManually(entry.GetName());
                }
                catch (Exception ex)
                {
                    Log.Warn(ex, "Failed to update IPSec config to use advanced cipher suits. Default (and less secure) cipher suits will be used.");
                }
            }

            base.ApplyCipherSuites(entry);
        }

        private static void SetIPSecManually(string connectionName)
        {
            // A 64-bit process reaches System32 directly, while a 32-bit process uses sysnative so
            // file-system redirection does not give it the 32-bit PowerShell.
            var driveLetter = Environment.Is64BitProcess ? "System32" : "sysnative";
            var powershell = $@"%SystemRoot%\{driveLetter}\WindowsPowerShell\v1.0\powershell.exe";
            // Single quotes are doubled to escape them inside the PowerShell single-quoted string;
            // for example A'B is passed as 'A''B'.
            var quotedConnectionName = connectionName?.Replace("'", "''");

            powershell.TryExecute(new[] { "Set-VpnConnectionIPsecConfiguration", "-ConnectionName", $"'{quotedConnectionName}'", "-AuthenticationTransformConstants GCMAES128 -CipherTransformConstants GCMAES128 -EncryptionMethod AES128 -IntegrityCheckMethod SHA384 -DHGroup ECP256 -PfsGroup ECP256 -Force" }, out var report, null, false, true, null, true);

            // A failed run only produces a warning; nothing is thrown from here.
            if (!report.Success) Log.Warn($"{connectionName} - could not set IPsec cipher suits due to PowerShell error.");
        }

        protected override void RegisterConnectionEvents()
        {
            base.RegisterConnectionEvents();

            // Each handler is removed before it is added, so registering again leaves one
            // subscription instead of two.
            ConnectionEvents.Unsubscribe(OnIkeV2VpnConnected);
            ConnectionEvents.Subscribe(OnIkeV2VpnConnected);

            ConnectionEvents.Unsubscribe(OnIkeV2VpnDisconnected);
            ConnectionEvents.Subscribe(OnIkeV2VpnDisconnected);
            
            Log.Info("IKEv2 config: " + Newtonsoft.Json.JsonConvert.SerializeObject(Config));
        }

        private void OnIkeV2VpnConnected(object sender, ConnectionStateEventArgs e)
        {
            // Every state other than Authenticated is ignored. The handler then removes itself on
            // the first Authenticated event, so the work below runs at most once per registration.
            // The sender must be a ConnectionEventSource, or the cast throws.
            if (e.ConnectionState != ConnectionState2.Authenticated)
            {
                return;
            }

            ((ConnectionEventSource) sender).Unsubscribe(OnIkeV2VpnConnected);

            var connection = GetConnection();
            // If no connection is found, the handler stays unsubscribed and nothing is set.
            if (connection == null)
            {
                return;
            }
            
            System.Net.IPAddress connectionIP = connection.IPv4Address.Ip;
            SetIPToDisconnectOnNat(connectionIP);
            BypassFirewall.Handle = connection.Handle;
        }

        private void OnIkeV2VpnDisconnected(object sender, ConnectionStateEventArgs e)
        {
            // Only the Connected state triggers route setup. The handler removes itself on that
            // first event before checking whether split tunneling is active, so with split
            // tunneling off it simply detaches.
            if (e.ConnectionState != ConnectionState2.Connected)
            {
                return;
            }

            ((ConnectionEventSource) sender).Unsubscribe(OnIkeV2VpnDisconnected);
            
            if (!IsSplitTunnelingActive())
            {
                return;
            }

            RouteUpdater splitTunnelingRoutes = new RouteUpdater();
            try
            {
                string errorLog = null;

                // The same three checks as in RemoveSplitTunnelRoutes guard route setup; any
                // failing check sets errorLog and falls through to the teardown path.
                NetworkInterface networkInterface = FindNetworkInterface();
                if (networkInterface == null)
                {
                    errorLog = $"Could not find the interface or the index of the interface for connection {Config?.Name ?? "null"}.";
                }
                else if (!NetworkInterfaceHelper.TryGetNetworkInterfaceIndex(networkInterface, out int networkInterfaceIndex))
                {
                    errorLog = $"Could not find the index of the interface {networkInterface.Description}.";
                }
                else if (networkInterface.GetIPProperties().UnicastAddresses.Count == 0)
                {
                    errorLog = $"Interface {networkInterface.Description} does not have a remote IP address associated for some reason.";
                }
                else
                {
                    Log.Debug("Deleting default route...");
                    // The default route on the VPN interface is deleted first, so that only the
                    // destination routes added below send traffic through the tunnel.
                    splitTunnelingRoutes.DelDefault(networkInterfaceIndex);

                    Log.Debug("Adding split tunneling routes...");
                    foreach (IPNetwork destination in _splitTunnelDestinations)
                    {
                        splitTunnelingRoutes.SetOne(destination.Network, destination.Netmask, networkInterface.GetIPProperties().UnicastAddresses[0].Address, networkInterfaceIndex);
                    }
                    // Success returns here, skipping the error logging and teardown below.
                    return;
                }
                    
                // A failed check calls RemoveSplitTunnelRoutes to undo any route change, then
                // reports SplitTunnelingFailed through Connected.
                Log.Error("{0}. Split tunneling is not working correctly. Disconnecting.", errorLog);
                RemoveSplitTunnelRoutes();
                Connected(ConnectionErrorType.SplitTunnelingFailed);
            }
            catch (Exception ex)
            {
                // An exception partway through, for example after the default route was already
                // deleted, takes the same teardown path.
                Log.Error(ex, "Unexpected exception while adding routes for split tunneling. Disconnecting.");
                RemoveSplitTunnelRoutes();
                Connected(ConnectionErrorType.SplitTunnelingFailed);
            }
        }
    }
}
