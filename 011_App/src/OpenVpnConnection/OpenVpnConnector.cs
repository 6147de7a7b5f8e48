/*
 * Runs an OpenVPN connection on top of VpnProcessBase. Connecting builds an OpenVPNManager from
 * the resolved config and a loopback management port, then finishes the handshake on a background
 * task. Every state change made through ChangeState passes through OnStateChanged. That step
 * adjusts the default route, adds or deletes the firewall rule for the OpenVPN executable, and
 * fixes up the TAP adapter or stale routes. Disconnect takes synclock and moves through
 * Disconnecting to Disconnected. An unexpected process exit forces Paused, and credential requests
 * made while reconnecting can stop the connection when the gateway or config has changed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using Newtonsoft.Json;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Management;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Pia;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Sdp.Services;
using DorlaTor.Core.Sdp.Services.Patterns;
using DorlaTor.Core.Vpn;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Telemetry;
using UserSettings;
using Zenrora.Route;

namespace OpenVpnConnection
{
    public class OpenVpnConnector : VpnProcessBase<OpenVPNConfig>
    {
        #region Fields
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The firewall rule is created under this name while connecting and deleted by the same
        /// name on Disconnected, so both calls must use this value.
        /// </summary>
        private static readonly string RulesName = "openvpn_rules";
        /// <summary>
        /// Replaced on every StartOpenVpn. Most members dereference it without a null check, so
        /// they need StartOpenVpn to have run first.
        /// </summary>
        private OpenVPNManager openVPNManager;
        private long _openedOn = 1;
        private readonly PursuitRun pursuitRun;
        private readonly ConnectivityMonitor connectivityMonitor;
        private readonly SdpChannel sdpChannel;
        /// <summary>
        /// Supplies the gateway IP and adapter name used to re-add the default route on Connected.
        /// It is assigned from the constructor's stateService.
        /// </summary>
        protected OwinService RouteInfo;
        #endregion

        #region Properties
        /// <summary>
        /// Set once in the constructor to the loopback address and handed to each new
        /// OpenVPNManager.
        /// </summary>
        public string ManagementIp { get; private set; }

        /// <summary>
        /// Chosen once in the constructor by GetFreePort with the bounds 22122 and 44044, and
        /// reused for every manager this connector creates.
        /// </summary>
        public int ManagementPort { get; private set; }

        /// <summary>
        /// Defaults to a no-op, so callers can invoke it without a null check.
        /// </summary>
        public Action<IPAddress> HandleGatewayChangeEvent { get; set; } = ipAddress => { };

        public Action HandleAdapterChangeEvent { get; set; } = () => { };

        public string SpareConfigFileContent { get; set; }

        /// <summary>
        /// Prefers CurrentConfig's content and falls back to SpareConfigFileContent only when that
        /// content is null or whitespace. Every {$DNS} is replaced with CurrentConfig.DomainName,
        /// so "remote {$DNS} 1194" with DomainName "gw1" becomes "remote gw1 1194". It returns null
        /// when both sources are blank, and it is recomputed on each read.
        /// </summary>
        public string ResolvedConfig
        {
            get
            {
                var configFileContent = CurrentConfig.OpenVpnConfigFileContent;

                if (!string.IsNullOrWhiteSpace(configFileContent))
                    return configFileContent.Replace(@"{$DNS}", CurrentConfig.DomainName);

                if (!string.IsNullOrWhiteSpace(SpareConfigFileContent))
                    return SpareConfigFileContent.Replace(@"{$DNS}", CurrentConfig.DomainName);

                return null;
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Disposes any earlier manager first, so a reconnect never leaves two managers alive. The
        /// gateway string goes to the manager even when it cannot be parsed. Only a parsed address
        /// reaches UpdateGatewayIp; otherwise just a warning is logged. The process-stopped handler
        /// is registered last.
        /// </summary>
        public void StartOpenVpn()
        {
            openVPNManager?.Dispose();

            var suffix = DorlaTorProcess.ProductId + " OVPN " + CurrentConfig.NetworkId;
            var logPath = System.IO.Path.Combine(DorlaTorProcess.GetLogsDirectory(), suffix + "_ovpn.log");

            openVPNManager = new OpenVPNManager(CurrentConfig, this, ResolvedConfig, ManagementIp, ManagementPort, logPath);

            openVPNManager.SetGatewayIp(GetGatewayIP());

            if (IPAddress.TryParse(GetGatewayIP(), out var v))
                UpdateGatewayIp(v);
            else
                Logger.Warn("unable to parse gateway ip \"" + GetGatewayIP() + "\"");

            openVPNManager.MonitorProcessStopped(OnOpenVPNProcessClosed);
        }

        /// <summary>
        /// Depends on StartOpenVpn having created openVPNManager.
        /// </summary>
        public void SetVpnProcess(Process process)
        {
            openVPNManager.SetConnectedProcess(process);
        }

        /// <summary>
        /// Describes the service as UDP on port 1194 for the current network id.
        /// </summary>
        public override AService CreateService()
        {
            return new OpenVPNService(sdpChannel, CurrentConfig.NetworkId, 1194, "udp");
        }

        public override void ConnectToVpn()
        {
            Logger.Info("Trying to connect to: {0}, VPN Type: OpenVPN",
                CurrentConfig.DisplayName);

            Interlocked.Exchange(ref _openedOn, 1L);
            doConnect();
        }

        /// <summary>
        /// A keep-alive failure is reported as its own event tagged with the service id. Any other
        /// non-empty reason is reported as app-initiated, and a null or empty reason reports
        /// nothing. Because the state check runs under synclock, a second concurrent call sees
        /// Disconnecting and returns at once.
        /// </summary>
        public override void Disconnect(string reason = null)
        {
            if (reason == "network|disconnect_keep_alive_fail")
            {
                ReportingService.ReportNetworkEvent(ReportingEvent.BuildNetworkEvent(
                        "network|disconnect_keep_alive_fail",
                        CurrentConfig.NetworkId,
                        CurrentConfig.NetworkName,
                        $"{ProtocolType.OpenVPN}",
                        null)
                        .WithServiceId(BasicLogger.LoggerDetails.ServiceId));
            }
            else if (!string.IsNullOrEmpty(reason))
            {
                ReportingService.ReportNetworkEvent(ReportingEvent.BuildNetworkEvent(
                    "network|disconnect_app_initiated",
                    CurrentConfig.NetworkId,
                    CurrentConfig.NetworkName,
                    $"{ProtocolType.OpenVPN}",
                    reason));
            }

            var shouldDispose = false;
            lock (synclock)
            {
                var currentState = ConnectionState;

                // we are either in the process to disconnect, or already disconnected
                if (currentState.IsAnyOf(VPNConnectionState.Disconnecting, VPNConnectionState.Disconnected))
                    return;

                // From Paused the state goes straight to Disconnected, without stopping the
                // process or touching the manager.
                if (currentState == VPNConnectionState.Paused)
                {
                    ChangeState(VPNConnectionState.Disconnected);
                    return;
                }

                // Captured before the switch to Disconnecting so the code below can tell whether a
                // live session needs the manager torn down.
                var prevState = ConnectionState;

                ChangeState(VPNConnectionState.Disconnecting);

                StopVpnProcess();

                // make sure to dispose the resource even if the process was already stopped
                if (prevState.IsAnyOf(VPNConnectionState.Connected, VPNConnectionState.Connecting, VPNConnectionState.Reconnecting))
                {
                    openVPNManager.Disconnect(true);
                    shouldDispose = true;
                }

            }

            // The final transition happens outside the lock, so OnStateChanged work runs without
            // holding synclock; that work includes firewall deletion, the TAP lookup with retries
            // and route recovery. Any previous state other than the three listed stays at
            // Disconnecting.
            if (shouldDispose)
                ChangeState(VPNConnectionState.Disconnected);
        }

        /// <summary>
        /// Takes the first interface whose description starts with "TAP-Windows Adapter", ignoring
        /// case, and skips any that contain "OpenVPN Connect". The lookup goes through
        /// NetworkInterfaceHelper, which gets a failure-message builder and the value 20. It
        /// returns null after logging a warning.
        /// </summary>
        public override NetworkInterface FindTapAdapter()
        {
            var di = "TAP-Windows Adapter";

            var ni = NetworkInterfaceHelper.GetInterface(allNics => allNics.FirstOrDefault(ni => ni != null && ni.Description != null && ni.Description.StartsWith(di, StringComparison.OrdinalIgnoreCase) && !ni.Description.Contains("OpenVPN Connect", StringComparison.OrdinalIgnoreCase)), retries => $"All {retries} retries failed while trying to find network interface by name {di}", 20);
            if(ni == null)
                Logger.Warn("Failed to find network interface by description " + di);

            return ni;
        }

        /// <summary>
        /// The state is checked again after IsNetworkAvailable because it can change in between.
        /// StopOnSettingsChange may disconnect, but the stored username and password are still
        /// returned.
        /// </summary>
        internal string[] GetCredentials()
        {
            if (ConnectionState == VPNConnectionState.Reconnecting)
            {
                var previousGatewayIp = openVPNManager.GetGatewayIp();
                if (IsNetworkAvailable() && ConnectionState == VPNConnectionState.Reconnecting)
                    StopOnSettingsChange(previousGatewayIp, openVPNManager.GetConfigContent());
            }

            return new[] { CurrentConfig.VpnUsername, CurrentConfig.VpnPassword };
        }

        /// <summary>
        /// The manager is disconnected and the state set to Paused before base handling runs, so
        /// the base sees a paused connector.
        /// </summary>
        internal override void OnConnectionError(ConnectionErrorType eType)
        {
            openVPNManager.Disconnect(true);
            ChangeState(VPNConnectionState.Paused);
            base.OnConnectionError(eType);
        }
        #endregion

        #region Helpers & Overrides
        protected override string GetProtocolName()
        {
            return "openvpn";
        }

        public override ProtocolType GetProtocolType() => ProtocolType.OpenVPN;

        protected override void OnStateChanged(VPNConnectionState oldstate, VPNConnectionState newstate)
        {
            base.OnStateChanged(oldstate, newstate);

            if (newstate == VPNConnectionState.Connected && IsEnableNoVpnComm())
            {
                var index = GetSelectedAdapter().GetIPProperties().GetIPv4Properties().Index;
                var remResult = RemoveRoute($@"0.0.0.0/0", index);
                Logger.Info($@"Route 0.0.0.0/0 remove for adapter{index} result : {remResult}");

                var addResult = new WindowsRouteInterface().AddRoute(IPAddress.Parse(@"0.0.0.0"), IPAddress.Parse(@"0.0.0.0"), RouteInfo.GetGatewayIP(), RouteInfo.GetAdapterName());
                Logger.Info($@"Route 0.0.0.0/0 add for adapter {RouteInfo.GetAdapterName()} with gateway {RouteInfo.GetGatewayIP()} : {addResult}");
            }

            updateFirewallRules(newstate);
            recoverNetworkState(newstate);
        }

        /// <summary>
        /// An exit during Disconnecting or Disconnected is expected and ignored. Otherwise
        /// Disconnect runs, and its end state is overwritten with Paused. InvalidOperationException
        /// is swallowed silently and other errors are only logged.
        /// </summary>
        private void OnOpenVPNProcessClosed(object sender, EventArgs e)
        {
            try
            {
                // are we expecting the process to die?
                if (ConnectionState != VPNConnectionState.Disconnecting && ConnectionState != VPNConnectionState.Disconnected)
                {
                    Disconnect();
                    ChangeState(VPNConnectionState.Paused);
                }
            }
            catch (InvalidOperationException) { }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Error in {nameof(OnOpenVPNProcessClosed)}()");
            }
        }

        /// <summary>
        /// Connecting is set first, so the firewall rule is upserted through OnStateChanged before
        /// the process starts. The method returns before the handshake ends, because the background
        /// task decides the outcome.
        /// </summary>
        private void doConnect()
        {
            ChangeState(VPNConnectionState.Connecting);

            if (CheckExclusionMode())
            {
                ChangeState(VPNConnectionState.Disconnected);
            }
            else
            {
                StartOpenVpn();

                Task.Run(async () =>
                {
                        BasicLogger.StartFlow("VPN CONNECT");

                        try
                        {
                            // Split-tunnelling apps are added only when both split tunnelling and
                            // exclusion mode are on. If that setup fails, the connection ends as
                            // Disconnected.
                            if (CurrentConfig.SplitTunnelingEnabled && CurrentConfig.SplitTunnelingExclusionMode)
                            {
                                await IncludeSplitTunnelingApps();
                                
                                if (!AddVpnSplitTunneling())
                                {
                                    Logger.Info($"Cange state to Stopped becayse fail to start split tunneling.");
                                    ChangeState(VPNConnectionState.Disconnected);
                                    return;
                                }
                            }

                            if (IsNetworkAvailable())
                            {
                                openVPNManager.SetGatewayIp(GetGatewayIP());

                                openVPNManager.SetConnectionDetails(GetConnectionDetails());
                                
                                // A failed Progress leads to Paused only when it was not a remote
                                // failure. After a remote failure this task leaves the state
                                // unchanged.
                                if (!openVPNManager.Progress() && !openVPNManager.IsRemoteFailure())
                                {
                                    ChangeState(VPNConnectionState.Paused);
                                }
                            }
                            else
                            {
                                ChangeState(VPNConnectionState.Disconnected);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex, "Error while connecting OpenVPN");
                            // Any exception during the connect flow tears the session down through
                            // the normal Disconnect path.
                            Disconnect();
                        }
                        finally
                        {
                            BasicLogger.FinishFlow("VPN CONNECT");
                        }                                                                  
                });  
            }
        }

        /// <summary>
        /// Connecting and Reconnecting upsert one rule for the configured OpenVPN executable.
        /// Disconnected deletes it by name. All other states leave the rule in place, so it
        /// persists through Connected and Paused.
        /// </summary>
        private void updateFirewallRules(VPNConnectionState state)
        {
            if (state.IsAnyOf(VPNConnectionState.Connecting, VPNConnectionState.Reconnecting))
            {
                var rules = new List<firewall_wrapper.GERule>();
                string currentOpenVpnExePath = CurrentConfig.OpenVpnExePath;
                rules.Add(firewall_wrapper.Wrapper.BuildGERule(null, 0, RulesName, currentOpenVpnExePath));
                firewall_wrapper.Wrapper.UpsertEndpointProtectionRules(rules, true);
            }
            if (state.IsAnyOf(VPNConnectionState.Disconnected))
            {
                firewall_wrapper.Wrapper.DeleteEndpointProtectionRules(RulesName);
            }
        }

        /// <summary>
        /// Fails with FileNotFoundException, carrying the path, before any connection details are
        /// built when the OpenVPN executable is missing.
        /// </summary>
        public override VPNConnectionDetails CreateSession(Location location)
        {
            if (!File.Exists(location.OpenVPNConfig.OpenVpnExePath))
                throw new FileNotFoundException($"OpenVPN binaries are not found", location.OpenVPNConfig.OpenVpnExePath);

            return CreateConnectionDetails(location.OpenVPNConfig);
        }

        internal static void InitializeLibrary()
        {
            OpenVPNManager.InitializeLibrary();
        }

        #endregion

        #region Privates

        /// <summary>
        /// The management port is chosen once here. The pursuit and monitor objects receive this
        /// instance during construction, before any connect happens.
        /// </summary>
        public OpenVpnConnector(IpcContext context, PursuitRun pursuit,
            WebApiService webApiService, ConnectivityMonitor monitor, SdpChannel sdpChannel,
            OwinService stateService, GrpcEventReporter eventReporter, IpcCache ipcCache,
            SettingsManager settingsManager)
            : base(context, stateService, ipcCache, sdpChannel, eventReporter, settingsManager)
        {
            Logger.Info("connectivityMonitor !!!");
            this.sdpChannel = sdpChannel;
            pursuitRun = pursuit;
            WebApi = webApiService;
            connectivityMonitor = monitor;
            RouteInfo = stateService;

            ManagementIp = IPAddress.Loopback.ToString();
            ManagementPort = DorlaTor.Core.Utils.GetFreePort(22122, 44044);

            pursuit.SetOpenVpnProcess(this);
            monitor.SetOpenVpnProcess(this);
        }

        private void StopOnSettingsChange(string previousGatewayIp, string previousTemplate)
        {
            var gatewayIp = GetGatewayIP();
            if (!string.Equals(previousGatewayIp, gatewayIp))
            {
                Logger.Info("Stopping OpenVPN due to the GatewayIp change: " + previousGatewayIp + " -> " + gatewayIp);
                Disconnect();
                return;
            }

            var template = ResolvedConfig;
            if (!string.Equals(previousTemplate, template, StringComparison.OrdinalIgnoreCase))
            {
                Logger.Info("Stopping OpenVPN due to the config template change.");
                Logger.Trace("-- old template: " + previousTemplate);
                Logger.Trace("-- new template: " + template);
                Disconnect();
            }
        }

        /// <summary>
        /// Acts only when more than one default gateway exists. A gateway is kept if some
        /// interface's first IPv4 gateway address equals it, and removed otherwise. For example,
        /// with gateways A and B where only A appears on an interface, B's default route is
        /// removed. After any removal, "ipconfig /all" and "route print" are run. Errors are
        /// logged, not thrown.
        /// </summary>
        private void RecoverDefaultRoutes()
        {
            try
            {
                var chagnedSomething = false;
                var ri = new WindowsRouteInterface();
                var gatewayIps = ri.GetDefaultGatewayIps();

                if (gatewayIps.Length > 1)
                {
                    Logger.Warn($@"Duplicate default routes detected, trying to recover: {string.Join(',', gatewayIps.Select(x => x.ToString()).ToArray())}");

                    var allInterfaces = NetworkInterfaceHelper.GetAllInterfaces();
                    foreach (var defaultGw in gatewayIps)
                    {
                        var defaultGwIsPresent = false;
                        foreach (var networkInterface in allInterfaces)
                        {
                            var firstV4Addr = networkInterface.GetIPProperties().GatewayAddresses.FirstOrDefault(x =>
                                x.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                            if (firstV4Addr != null && firstV4Addr.Address.Equals(defaultGw))
                            {
                                Logger.Debug($@"... gateway ip {defaultGw} is present at {networkInterface.Name}");
                                defaultGwIsPresent = true;
                                break;
                            }

                        }
                        if (!defaultGwIsPresent)
                        {
                            Logger.Warn($"Default route to {defaultGw} seems to be stale, removing");
                            ri.RemoveDefaultRoute(defaultGw);
                            chagnedSomething = true;
                        }
                    }
                }

                if (chagnedSomething)
                {
                    ProcessExecutionDetails details = default;
                    ProcessExtensions.TryExecute("ipconfig", new object[] { "/all" }, ref details);
                    ProcessExtensions.TryExecute("route", new object[] { "print" }, ref details);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error recovering default routes");
            }
        }

        /// <summary>
        /// Without a TAP adapter nothing happens, even on Disconnected, so route recovery is
        /// skipped too. Connected moves the adapter to the private profile, and Disconnected
        /// recovers the default routes.
        /// </summary>
        private void recoverNetworkState(VPNConnectionState newState)
        {
            var nic = FindTapAdapter();
            if (nic == null)
            {
                return;
            }

            switch (newState)
            {
                case VPNConnectionState.Connected:
                    NetworkAdapterHelper.MoveAdapterToPrivate(nic.Name, ResolvedConfig);
                    break;

                case VPNConnectionState.Disconnected:
                    RecoverDefaultRoutes();
                    break;
            }
        }

        #endregion
    }
}
