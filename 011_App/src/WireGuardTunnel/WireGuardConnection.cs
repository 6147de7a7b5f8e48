/*
 * Runs one WireGuard VPN connection: it turns service-discovery data into tunnel arguments, starts
 * and stops the tunnel through a controller, and reacts to state changes with routes and firewall
 * bypass rules. WaitForConnectionResult clears the previous tunnelArgs and enters Connecting, then
 * ConnectTunnelAsync runs on the thread pool. It waits until OnSdpServiceOpened2 has filled
 * tunnelArgs, clientAddress, gatewayEndpoint and the init routes, then starts the tunnel and waits
 * for a handshake. DisconnectAsync sets the disconnect flag that ConnectTunnelAsync checks between
 * steps, and OnStateChanged applies or removes routes and bypass rules under syncRoot. Raising
 * gateway-changed always adds a host route through OnRouteToGatewayRequested.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Sdp.Models;
using DorlaTor.Core.Sdp.Services.Patterns;
using DorlaTor.Core.WebApiInterface;
using System.Collections.Generic;
using DorlaTor.Core.Vpn;
using System.Net.NetworkInformation;
using System.Linq;
using DorlaTor.Core;
using DorlaTor.Core.EventReporter;
using NLog;
using Crypto.KeyAccess;
using DnsResolution;
using EventSubscriptions;
using Identification;
using IpRouting;
using KillSwitch;
using LanIsolation;
using ChinaProbeResults;
using Netfilter.Firewall;
using NetworkBlocking;
using NetworkChecks;
using NetworkDefaults;
using NetworkEvents;
using Networking.Routes;
using Networking;
using ProfileSync;
using RecoveryControl;
using Routing;
using DorlaTor.Agent.Analytics;
using SnapshotReporting;
using SwgAgent;
using DorlaTor.Core.Sdp.Services;
using Telemetry.Reporting;
using Vpn.Connection;
using VpnConnectionControl;
using WireGuardService;
using ApplyResult = global::ConnectionResults.ApplyResult;
using WireGuardConfig = DorlaTor.Core.WebApiInterface.Tunnels.WireGuardConfig;

// ReSharper disable once CheckNamespace
#nullable enable
namespace WireGuardTunnel
{
    public class WireGuardConnection : VpnConnectionBase<WireGuardConfig>
    , IRecoveryController
    {
        /// <summary>
        /// Copied from the service connection data in OnSdpServiceOpened2 and null until then;
        /// HasInitRoutes passes it to TryAddRoute only after Connected, in inclusion-mode split
        /// tunneling.
        /// </summary>
        public string FirstInitRoute;

        /// <summary>
        /// Second init route, filled and used together with FirstInitRoute.
        /// </summary>
        public string SecondInitRoute;

        /// <summary>
        /// Controlls the tunnel. VpnHost in this case
        /// </summary>
        private readonly TunnelServiceBase controller;

        /// <summary>
        /// Set after construction through SetStatsReporter, so it may still be null; SetEnabled
        /// calls it with ?. for that reason.
        /// </summary>
        private IDpcEventReporter statsReporter;

        /// <summary>
        /// Client's address inside the tunnel
        /// </summary>
        private IPAddress? clientAddress;

        /// <summary>
        /// WireGuard configuration for the tunnel
        /// </summary>
        private StartTunnelArgs? tunnelArgs;

        /// <summary>
        /// VPN server's endpoint
        /// </summary>
        private IPEndPoint? gatewayEndpoint;
        /// <summary>
        /// Used in this class only by DisconnectAsync, to report why the user or app disconnected.
        /// </summary>
        private readonly YarkonEventReporter eventReporter;

        /// <summary>
        /// Filled as an out argument only when auto-connect is disabled, so it can stay null;
        /// RemoveDnsRoutes accepts null and clears the list on Stopped.
        /// </summary>
        private List<DnsAndSubnet> dnsServers;
        private readonly ITelemetryReporter telemetryReporter;
        private KillSwitchManager killSwitchManager;

        public override ProtocolType GetProtocolType()
        {
            return ProtocolType.WireGuard;
        }

        protected override IPAddress? GetClientAddress()
        {
            return clientAddress;
        }

        public override string GetAccountName()
        {
            return base.GetAccountName();
        }

        /// <summary>
        /// Compares against base.GetAccountName and reads it back after the update, so passing the
        /// current value does nothing. When the value changes and the read-back parses as an IP
        /// address, gateway-changed fires and OnRouteToGatewayRequested adds a route to it. A
        /// hostname updates the base but raises nothing.
        /// </summary>
        public override void SetPrivateIp(string privateIp)
        {
            if (base.GetAccountName() != privateIp)
            {
                base.SetPrivateIp(privateIp);

                if (IPAddress.TryParse(base.GetAccountName(), out var serverIPparsed))
                {
                    RaiseGatewayChanged(serverIPparsed);
                }
            }
        }

        /// <summary>
        /// Registers with the controller and subscribes to gateway-changed before it hands itself
        /// to the kill switch, LAN blocker, telemetry and network blocker.
        /// </summary>
        public WireGuardConnection(SwgManager swgManager, KillSwitchManager killSwitchManager, LanBlockerController lanBlockerController, DnsResolver dnsResolver, ITelemetryReporter telemetryReporter, INetworkBlocker networkBlocker, ISdpChannel<SdpChannelState> sdpChannel, INetworkManager networkManager, IEventRegistry eventRegistry, IIdentifiable identifiable, YarkonEventReporter eventReporter, TunnelServiceBase controller, UserProfileManager userProfileManager, INetworkChecker networkChecker, INetworkInterfaceHelper networkInterfaceHelper, VpnConnectionStateMachine connectionStateMachine, ConfigSnapshotReporter configSnapshotReporter)
            : base(swgManager, networkManager, eventRegistry, identifiable, sdpChannel, eventReporter, userProfileManager, networkChecker, networkInterfaceHelper, connectionStateMachine, configSnapshotReporter)
        {
            this.killSwitchManager = killSwitchManager;
            sdpServiceFactory = dnsResolver;
            this.telemetryReporter = telemetryReporter;
            this.eventReporter = eventReporter;
            // Only the controller is checked for null here, because every tunnel start, stop and
            // adapter lookup goes through it.
            this.controller = controller ?? throw new ArgumentNullException(nameof(controller));
            this.controller.RegisterCallback(this);

            // Reads the existing delegate, appends the handler and stores the result, so any
            // handlers already attached stay subscribed.
            SetGatewayChanged(GetGatewayChanged() + new Action<IpAddressEventArgs>(OnRouteToGatewayRequested));

            killSwitchManager.Subscribe(this);
            lanBlockerController.SubscribeToConnectionChanges(this);
            telemetryReporter.ReportEvent(this);
            networkBlocker.ApplyVpnBlock(this);
        }

        public void SetStatsReporter(IDpcEventReporter reporter)
        {
            statsReporter = reporter;
        }

        /// <summary>
        /// Runs when the state becomes Stopped. A null or empty list returns at once. Only DNS
        /// servers outside the user's subnet are processed, the same entries OnSdpServiceOpened2
        /// checked. The list is cleared afterwards, so a second Stopped does nothing.
        /// </summary>
        private void RemoveDnsRoutes()
        {
            if (dnsServers == null || dnsServers.Count == 0)
            {
                return;
            }

            foreach (var dnses in dnsServers)
            {
                if (!dnses.IsDnsAndUserInSameSubnet)
                {
                    new RouteManager().IsInSameNetwork(dnses.DnsIp, IpAddressDefaults.GetBroadcastAddress(), null);
                }
            }

            dnsServers.Clear();
        }

        /// <summary>
        /// Runs the base hook first. Then, only if the account name parses as an IP address, it
        /// logs the RouteManager result for that server address; a non-IP name skips the step.
        /// </summary>
        protected override void OnBeforeDisconnect()
        {
            base.OnBeforeDisconnect();

            if (IPAddress.TryParse(GetAccountName(), out IPAddress wireguardserverAddress))
            {
                var res = new RouteManager().IsPrivateAddress(wireguardserverAddress);
                Log.Info($"Route to gateway {wireguardserverAddress} removed: {res}");
            }
        }

        /// <summary>
        /// Both TryAddRoute calls always run, with no short-circuit, so the second route is tried
        /// even if the first fails. The method returns true only when both succeed.
        /// </summary>
        protected bool HasInitRoutes()
        {
            bool hasFirstInitRoute = TryAddRoute(FirstInitRoute, null);
            bool hasSecondInitRoute = TryAddRoute(SecondInitRoute, null);
            return hasFirstInitRoute && hasSecondInitRoute;
        }
        protected override void OnStateChanged(VPNConnectionState state)
        {
            // The lock covers the base call too, so the route, firewall and base updates for one
            // state cannot interleave with another transition.
            lock (syncRoot)
            {
                // Init routes apply only in inclusion mode: split tunneling is on and exclusion
                // mode is off.
                if (state == VPNConnectionState.Connected &&
                GetCurrentConfig().SplitTunnelingEnabled &&
               !GetCurrentConfig().SplitTunnelingExclusionMode)
                {
                    if (HasInitRoutes())
                    {
                        Log.Info("Wire Guard routes removed successfuly");
                    }
                    else
                    {
                        Log.Warn("Wire Guard failed to remove init routes");
                    }
                }

                if (state == VPNConnectionState.Connected)
                {
                    if (IPAddress.TryParse(GetAccountName(), out IPAddress serverIPparsed))
                    {
                        // gatewayEndpoint and clientAddress come from the most recent
                        // OnSdpServiceOpened2 and are null if their parsing failed there.
                        NetfilterRuleManager.EnableWireguardBypass(gatewayEndpoint, clientAddress, serverIPparsed);
                    }
                }

                if (state == VPNConnectionState.Stopped)
                {
                    // On Stopped the bypass is removed and the DNS routes are cleaned up before
                    // the base handler sees the state.
                    NetfilterRuleManager.DisableWireguardBypass();
                    RemoveDnsRoutes();
                }

                base.OnStateChanged(state);
            }
        }

        /// <summary>
        /// Null content goes to the base unchanged. Content of any other type is logged and dropped
        /// without calling the base, so the service-open handling stops there. Otherwise the method
        /// decides on local DNS, builds tunnelArgs, stores the addresses, raises gateway-changed
        /// and calls the base last.
        /// </summary>
        protected override void OnSdpServiceOpened2(object client, ServiceConnectionState content)
        {
            if (content is null)
            {
                base.OnSdpServiceOpened2(client, null);
                return;
            }

            WireGuardServiceConnectionState? wireGuardState = content as WireGuardServiceConnectionState;

            if (wireGuardState is null)
            {
                Log.Warn($"BUG: content is of a wrong class {content}");
                return;
            }

            // Starts as true and stays true when auto-connect is on. It becomes false when a DNS
            // server outside the subnet matches MatchesSubnet, or when the gateway data is not
            // valid.
            bool localDnsAllowed = true;

            if (!IsAutoConnectEnabled())
            {
                // Overwrites the dnsServers field; RemoveDnsRoutes later walks this same list.
                if (NetworkInterfaceHelper.GetDefaultGatewayAndDnsServers(out var gatewayStr, out dnsServers, out var valid))
                {
                    if (valid)
                    {
                        // Relies on valid meaning gatewayStr is a parseable address, because
                        // IPAddress.Parse throws otherwise.
                        IPAddress gatewayIp = IPAddress.Parse(gatewayStr);
                        bool ifaceSuccess = NetworkInterfaceHelper.TryGetNetworkInterfaceIndex(NetworkInterfaceHelper.GetDefaultNetworkAdapter(), out int interfaceIndex);

                        if (ifaceSuccess)
                        {
                            foreach (var dnses in dnsServers)
                            {
                                if (!dnses.IsDnsAndUserInSameSubnet)
                                {
                                    if (new RouteManager().MatchesSubnet(dnses.DnsIp, IpAddressDefaults.GetBroadcastAddress(), gatewayIp, interfaceIndex))
                                    {
                                        //local dns cannot be used, remove restricted split tunneling
                                        localDnsAllowed = false;
                                        Log.Warn("Local dns is used by wireguard instead of vpn-provided. Dns=" + dnses.DnsIp.ToString() + ", Gateway=" + gatewayStr);
                                    }
                                }
                            }
                        }

                        // Warns when the interface index was not found, when no DNS server turned
                        // localDnsAllowed off, or when the list is empty. For example, with the
                        // index found and a single DNS server in the user's subnet,
                        // localDnsAllowed stays true and the warning is logged.
                        if (!ifaceSuccess || (localDnsAllowed && valid) || dnsServers.Count == 0)
                        {
                            Log.Warn("Local dns cannot be used: route addition to dns failed");
                        }
                    }
                    else
                    {
                        // Invalid gateway data forces the DNS provided by the VPN, and each local
                        // DNS server is logged.
                        localDnsAllowed = false;
                        if (dnsServers.Count > 0)
                        {
                            foreach (var dnses in dnsServers)
                            {
                                Log.Warn("Local dns is used by wireguard instead of vpn-provided. Dns=" + dnses.DnsIp.ToString() + ", Gateway=" + gatewayStr);
                            }
                        }
                    }
                }
            }

            // Read here but applied only later, by HasInitRoutes on Connected.
            FirstInitRoute = wireGuardState.Connection.FirstInitRouteForWG;
            SecondInitRoute = wireGuardState.Connection.SecondfInitRouteForWG;

            // Throws InvalidCastException if client does not implement IClientKeys.
            IClientKeys clientKeys = (IClientKeys)client;

            // ConnectTunnelAsync later passes these arguments to StartTunnelAsync. The config
            // combines the client private key, both split-tunnel flags and the local DNS decision.
            tunnelArgs = new()
            {
                Protocol = ProtocolType.WireGuard,
                Config = wireGuardState.Connection.ToTunnelConfig(clientKeys.ClientPrivateKey, GetCurrentConfig().SplitTunnelingEnabled, GetCurrentConfig().SplitTunnelingExclusionMode, localDnsAllowed)
            };

            SetGatewayDns(wireGuardState.Connection.GatewayDNS);

            clientAddress = null;
            if (IpSubnet.TryParseCidr(wireGuardState.Connection.ClientAddress, out IpSubnet ips))
            {
                clientAddress = ips.Address();
            }

            if (IPEndPoint.TryParse(wireGuardState.Connection.GatewayEndpoint, out var gateway))
            {
                gatewayEndpoint = gateway;
            }


            // Raising gateway-changed for the server address runs OnRouteToGatewayRequested, which
            // adds a host route to it.
            if (IPAddress.TryParse(content.IpAddress, out IPAddress server))
            {
                RaiseGatewayChanged(server);
            }


            base.OnSdpServiceOpened2(client, content);
        }

        protected override string GetServiceName()
        {
            return "wireguard";
        }

        /// <summary>
        /// Registers the location's WireGuard config with the base and returns the resulting
        /// ApplyResult.
        /// </summary>
        public override ApplyResult ResolveGateway(Location location)
        {
            return RegisterConnection(location.WireGuardConfig);
        }

        public override async Task<ConnectionErrorType> WaitForConnectionResult()
        {
            // Cleared so that only service data from this attempt can feed StartTunnelAsync.
            tunnelArgs = null;
            OnStateChanged(VPNConnectionState.Connecting);

            // A disconnect requested before the attempt starts moves straight to Stopped without
            // starting the tunnel.
            if (IsDisconnectRequested())
            {
                OnStateChanged(VPNConnectionState.Stopped);
                return ConnectionErrorType.GeneralError;
            }

            // Runs the connect sequence on the thread pool, so the caller's context is not blocked
            // by the SDP waits.
            return await Task.Run(() => ConnectTunnelAsync());
        }

        private async Task<ConnectionErrorType> ConnectTunnelAsync()
        {
            try
            {
                // In exclusion mode the service open is awaited first, and split-tunnel exclusion
                // must then be active; otherwise the attempt stops before any tunnel start.
                if (GetCurrentConfig().SplitTunnelingEnabled && GetCurrentConfig().SplitTunnelingExclusionMode)
                {
                    await WaitSdpOpenedAsync();
                    if (!GetSplitTunnelExcludeActive())
                    {
                        Log.Info("Change state to Stopped due to the failure to start split tunneling.");
                        OnStateChanged(VPNConnectionState.Stopped);
                        return ConnectionErrorType.GeneralError;
                    }
                }

                if (!WaitForSdpService())
                {
                    OnStateChanged(VPNConnectionState.Stopped);
                    return ConnectionErrorType.GeneralError;
                }

                // Returns without a state change; the stop is left to DisconnectAsync, which set
                // this flag.
                if (IsDisconnectRequested())
                {
                    return ConnectionErrorType.GeneralError;
                }

                GetStatusSink().OnGatewayDialStarting();

                // The ! assumes OnSdpServiceOpened2 has filled tunnelArgs during this attempt.
                var errorType = await controller.StartTunnelAsync(tunnelArgs!);

                // A start failure is reported through OnConnectionErrorAsync and passed back to
                // the caller as the returned error type.
                if (errorType != ConnectionErrorType.None)
                {
                    Log.Error($"Failed to start WireGuard tunnel via VpnHost: {errorType}");
                    await OnConnectionErrorAsync(errorType);
                    OnStateChanged(VPNConnectionState.Stopped);
                    return errorType;
                }

                var handshakeReceived = await controller.WaitForConnectionAsync();
                // A disconnect requested during the handshake wait overrides the handshake result
                // and stops the tunnel here.
                if (IsDisconnectRequested())
                {
                    await controller.StopTunnelAsync();
                    return ConnectionErrorType.GeneralError;
                }

                // A missing handshake returns failure without changing the state or stopping the
                // tunnel here.
                if (!handshakeReceived)
                {
                    Log.Warn("WireGuard handshake not received before teardown; reporting connect failure");
                    return ConnectionErrorType.GeneralError;
                }

                OnStateChanged(VPNConnectionState.Connected);
                return ConnectionErrorType.None;
            }
            catch (Exception e)
            {
                // An exception raised after a disconnect request counts as cancellation: the
                // tunnel is stopped and no connection error is reported.
                if (IsDisconnectRequested())
                {
                    Log.Info(e, "Exception during connect, ignoring because it's cancelled");
                    await controller.StopTunnelAsync();
                    return ConnectionErrorType.GeneralError;
                }

                Log.Error(
                    e, $"Unexpected exception while connecting to {GetCurrentConfig().DisplayName}"
                );
                await OnConnectionErrorAsync(ConnectionErrorType.GeneralError);
                OnStateChanged(VPNConnectionState.Stopped);
                return ConnectionErrorType.GeneralError;
            }
        }

        public override async Task DisconnectAsync(string? disconnectReason = null)
        {
            // A keep-alive failure is reported with the service id taken from the global
            // diagnostics context. Any other non-empty reason is reported as app-initiated with
            // the reason text. A null or empty reason reports nothing.
            if (disconnectReason == "network|disconnect_keep_alive_fail")
            {
                eventReporter.ReportEvent(
                    ReportingEvent.BuildNetworkEvent(
                        "network|disconnect_keep_alive_fail",
                        GetCurrentConfig().NetworkId,
                        GetCurrentConfig().NetworkName,
                        $"{ProtocolType.WireGuard}",
                        null
                    ).WithServiceId(GlobalDiagnosticsContext.Get("ServiceId"))
                );
            }
            else if (!string.IsNullOrEmpty(disconnectReason))
            {
                eventReporter.ReportEvent(
                    ReportingEvent.BuildNetworkEvent(
                        "network|disconnect_app_initiated",
                        GetCurrentConfig().NetworkId,
                        GetCurrentConfig().NetworkName,
                        $"{ProtocolType.WireGuard}",
                        disconnectReason
                    )
                );
            }

            // The flag is set and the SDP wait cancelled before stopping, so a running
            // ConnectTunnelAsync sees the request at its next check.
            SetDisconnectRequested(true);
            CancelSdpOpenWait();

            await Task.Run(() => StopTunnelAsync());
        }

        /// <summary>
        /// Always ends in Stopped, even when the controller throws.
        /// </summary>
        private async Task StopTunnelAsync()
        {
            try
            {
                OnStateChanged(VPNConnectionState.Disconnecting);
                await controller.StopTunnelAsync();

                OnStateChanged(VPNConnectionState.Stopped);
            }
            catch (Exception e)
            {
                Log.Error(
                    e, $"Unexpected exception while disconnecting from {GetCurrentConfig().DisplayName}"
                );
                OnStateChanged(VPNConnectionState.Stopped);
            }
        }

        public override AService CreateSdpService()
        {
            // The cast throws if the channel is some other ISdpChannel implementation.
            return new WireGuardSdpService((SdpChannel)GetSdpChannel(), GetCurrentConfig().NetworkId);
        }
        /// <summary>
        /// Returns null without asking the controller when no network is selected.
        /// </summary>
        public override INetworkAdapter? GetVpnAdapter()
        {
            if (GetCurrentConfig() is not null)
            {
                return controller.FindTunnelAdapter();
            }
            else
                Log.Info("GetNetworkInterfaceImpl: network is not selected");
            return null;
        }

        public void SetEnabled(bool handshakeEverReceived)
        {
            // Uptime is taken before the background report, so it reflects the moment of the call.
            // The report itself is fire-and-forget.
            var uptime = GetConnectionDuration();
            Task.Run(() =>
            {
                statsReporter?.ReportEvent(
                    "WireGuard",
                    handshakeEverReceived,
                    uptime,
                    false);
            });

            // If a handshake was ever received, the sink is asked to reconnect; otherwise it falls
            // back to restricted mode.
            if (handshakeEverReceived)
            {
                GetStatusSink().Reconnect("Handshake failure");
            }
            else
            {
                GetStatusSink().FallbackToRestricted();
            }
        }

        /// <summary>
        /// Forwards a handshake signal to the status sink.
        /// </summary>
        public void NotifyHandshakeReceived()
        {
            GetStatusSink().OnHandshakeReceived();
        }


        /// <summary>
        /// Runs on every gateway-changed raise, from SetPrivateIp and from OnSdpServiceOpened2. It
        /// builds a RouteTable from the current connection event values, adds a route to the raised
        /// address and logs the result.
        /// </summary>
        private void OnRouteToGatewayRequested(IpAddressEventArgs args)
        {
            var routeTable = new RouteTable(networkChecker)
            {
                LocalAddress = connectionEvents.GetLocalAddress(),
                Gateway = connectionEvents.GetGatewayAddress(),
                InterfaceIndex = connectionEvents.GetMtu(),
                NetworkId = connectionEvents.NetworkId
            };

            var addrouteResult = routeTable.AddRoute(args.GetAddress(), null, false);

            Log.Info($"Route to gateway {args.GetAddress()} added: {addrouteResult}");
        }
    }
}
