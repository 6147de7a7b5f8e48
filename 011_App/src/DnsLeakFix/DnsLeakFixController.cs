/*
 * Keeps a DNS leak fix in step with VPN connection state. When the VPN reaches Connected and the
 * feature is enabled, it installs firewall rules and redirects DNS to the address carried in the
 * connection label. When the VPN is connecting, disconnecting or disconnected, or the network id
 * changes, it removes those rules and turns redirection off. Attach must run first to hook the
 * handlers into the service, while Detach only tears down the current rules. The netFilters list
 * is the shared state, and each swap goes through Interlocked.Exchange so the set that was
 * installed is the one that gets replaced or removed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net;
using NLog;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Vpn;
using DorlaTor.Service.NetworkFiltering;
using VpnServiceContracts;

namespace DnsLeakFix
{
    public class DnsLeakFixController : IDnsLeakFeature
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
        private IPAddress accurateVpnServierAdapterIp;
        /// <summary>
        /// Rules this controller has currently installed; an empty list means nothing is installed,
        /// and teardown relies on that to skip work.
        /// </summary>
        private List<FirewallRule> netFilters = new List<FirewallRule>();
        private bool enabled;
        /// <summary>
        /// Last NetworkId seen in the VPN config; it starts null, so the first event with a
        /// non-null id runs a teardown, which does nothing if no rules exist yet.
        /// </summary>
        private string networkId;

        public bool IsEnabled
        {
            get => enabled;
            // DnsRedirectionControl is notified before the field changes, so during that call
            // IsEnabled still returns the old value; nothing compares against the current value,
            // so setting true twice notifies twice.
            set
            {
                if (value)
                {
                    DnsRedirectionControl.OnEnableDnsLeakFix();
                }
                else
                {
                    DnsRedirectionControl.OnDisableDnsLeakFix();
                }
                enabled = value;
            }
        }

        public void Attach(IVpnService service)
        {
            // Records the adapter IP from every status event; the + on the next line combines it
            // with the existing handler instead of replacing it.
            Action<ConnectionEventArgs> onVpnStateChanged = vpnState =>
            {
                accurateVpnServierAdapterIp = vpnState.WgAdapterIp;
            };
            service.SetStatusHandler(service.GetStatusHandler() + onVpnStateChanged);

            service.SubscribeStateChanged((sender, args) =>
            {
                // The callback service is told the current flag on every state change, before the
                // early returns, so it is updated even while the feature is off.
                service.BindDnsLeakFixCallbackService(IsEnabled);
                if (!IsEnabled)
                {
                    Logger.Info($"Skipped binding DnsLeakFix callbacks since the DnsLeakFix is disabled");
                    return;
                }

                // Returns before any rule change, so rules installed earlier stay until a later
                // event reaches a teardown.
                if (service.GetVpnConfig().SplitTunnelingEnabled && !service.GetVpnConfig().CustomDnsEnabled)
                {
                    Logger.Info($"Skipped binding DnsLeakFix callbacks since Split Tunneling is enabled and Custom DNS is disabled.");
                    return;
                }

                // Tearing down before the state checks means a Connected event on a new network
                // installs a fresh rule set for it.
                if (networkId != service.GetVpnConfig().NetworkId)
                {
                    networkId = service.GetVpnConfig().NetworkId;
                    TurnOffDnsLeakExecutedCallback();
                }

                // Connecting is included so a reconnect starts from an empty rule set.
                if (args.CurrentVpnState.IsAnyOf(VPNConnectionState.Connecting, VPNConnectionState.Disconnecting,
                    VPNConnectionState.Disconnected))
                {
                    TurnOffDnsLeakExecutedCallback();
                }

                if (args.CurrentVpnState == VPNConnectionState.Connected && IsEnabled)
                {
                    TurnOnDnsLeakExecutedCallback(service);
                }

                if (args.CurrentVpnState == VPNConnectionState.Connected && !IsEnabled)
                {
                    Logger.Info($"Skipping DNS leak fix rules - since DNS leak fix is disabled.");
                }
            });
        }

        /// <summary>
        /// Removes rules and redirection only; the handlers registered by Attach stay subscribed.
        /// </summary>
        public void Detach()
        {
            TurnOffDnsLeakExecutedCallback();
        }


        /// <summary>
        /// Builds the new rule set from the VPN config. With split tunneling off, it adds an IPv6
        /// permit for port 53 and TCP blocks on 0–444 and 446–65535, so port 443 is blocked while
        /// 445 is in neither block range.
        /// </summary>
        private void TurnOnDnsLeakExecutedCallback(IVpnConnectionService alveDor)
        {
            var ipFilters = new List<FirewallRule>();
            if (!alveDor.GetVpnConfig().SplitTunnelingEnabled)
            {
                Logger.Info($"Connection.SplitTunnelingEnabled: {alveDor.GetVpnConfig().SplitTunnelingEnabled}");

                ipFilters.Add(NetworkFilterService.PermitInterfaceRule(
                    NfAddressFamily.InterNetworkV6, NfProtocol.Unspecified, 53, "DnsLeakFix"));
                ipFilters.Add(NetworkFilterService.BlockInterfaceRule(
                    NfAddressFamily.InterNetworkV6, NfProtocol.Tcp, new PortRange(0, 444), "DnsLeakFix"));
                ipFilters.Add(NetworkFilterService.BlockInterfaceRule(
                    NfAddressFamily.InterNetworkV6, NfProtocol.Tcp, new PortRange(446, 65535), "DnsLeakFix"));
            }

            // The connection label is parsed as the DNS server address, and redirection targets
            // its port 53. If parsing or redirection throws, the error is only logged and the
            // rules below are still applied.
            if (!string.IsNullOrEmpty(alveDor.GetConnectionLabel()))
            {
                try
                {
                    var dnsServerIp = IPAddress.Parse(alveDor.GetConnectionLabel());
                    NetworkFilterService.EnableDnsRedirect(new IPEndPoint(dnsServerIp, 53));
                    Logger.Info($"Enabled DNS redirection to {dnsServerIp}:53");
                    NetworkFilterService.ClearUdpHashes();
                    Logger.Info("Udp hashes list cleared");
                }

                catch (Exception e)
                {
                    Logger.Error(e, "Failed to enable DNS redirection on " + alveDor.GetConnectionLabel());
                }

                // Under split tunneling, this permit is the only rule, and it is added only when
                // custom DNS is on.
                if (alveDor.GetVpnConfig().SplitTunnelingEnabled && alveDor.GetVpnConfig().CustomDnsEnabled)
                    ipFilters.Add(NetworkFilterService.PermitInterfaceRule(
                        NfAddressFamily.InterNetworkV6, NfProtocol.Unspecified, 53, "DnsLeakFix"));
            }
            else
            {
                Logger.Error("No DNS resolvers for the current connection");
            }

            Logger.Info("Applying DNS leak fix rules");
            
            // Publishes the new set and gets back the old one, so UpdateIpFilters can replace
            // exactly what was installed.
            var prevFilters = Interlocked.Exchange(ref netFilters, ipFilters);
            NetworkFilterService.UpdateIpFilters(prevFilters, ipFilters);

        }

        private void TurnOffDnsLeakExecutedCallback()
        {
            // Swapping in an empty list before removing means a second call sees Count 0 and
            // returns without touching filters or redirection.
            var prevFilters = Interlocked.Exchange(ref netFilters, new List<FirewallRule>());
            if (prevFilters.Count == 0) return;

            Logger.Info("Removing DNS leak fix rules");
            NetworkFilterService.RemoveIpFilters(prevFilters);
            Logger.Info("Disabling DNS redirection");
            try
            {
                // A failure here is only a warning; the rules have already been removed by this
                // point.
                NetworkFilterService.DisableDnsRedirect();
                Logger.Info("Disabled DNS redirection");
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Failed to disable DNS redirection");
            }

        }
    }

}
