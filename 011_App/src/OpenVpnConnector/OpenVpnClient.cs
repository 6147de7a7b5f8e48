/*
 * Drives an OpenVPN tunnel as one kind of VPN connection. It builds and starts a managed OpenVPN
 * process and waits on a task completion source that the process callbacks complete. It then turns
 * each resulting state into firewall, route and TAP adapter DNS changes. A connect runs
 * WaitForConnectionResult, ConnectAsync, InitializeProcess, then StartVpnProcessAsync, which
 * awaits connectionResult until HandleConnectionError, HandleConnectionRestored or DisconnectAsync
 * completes it. Every state change passes through OnStateChanged under stateLock, so firewall and
 * adapter updates follow the base state one transition at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Sdp.Services;
using DorlaTor.Core.Sdp.Services.Patterns;
using DorlaTor.Core.Vpn;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Service.NetworkFiltering;
using Vpn.Connection;
using Vpn.MtuFix;
using SwgAgent;
using KillSwitch;
using LanIsolation;
using DnsResolution;
using Telemetry.Reporting;
using NetworkBlocking;
using Networking.Routes;
using DorlaTor.Agent.Analytics;
using EventSubscriptions;
using Identification;
using ProfileSync;
using NetworkChecks;
using VpnConnectionControl;
using SnapshotReporting;
using ServiceRunner;
using DorlaTor.Core.Sdp.Services;
using NetworkFilterRules;
using Netfilter.Firewall;
using IpRouting;
using OpenVpnManagement;
using ChinaProbeResults;
using ApplyResult = global::ConnectionResults.ApplyResult;
using ProtocolType = DorlaTor.Core.Ipc.Model.ProtocolType;

namespace OpenVpnConnector
{
	public class OpenVpnClient : VpnConnectionBase<OpenVPNConfig>
	{
		/// <summary>
		/// Passes this client to the kill switch, LAN blocker, telemetry reporter and network
		/// blocker so they can track it. The two callback properties start as empty delegates, so
		/// callers can invoke them without null checks. GatewayAddress and ListenPort set here are
		/// later handed to OpenVpnManager in InitializeProcess.
		/// </summary>
		public OpenVpnClient(SwgManager swgManager, KillSwitchManager killSwitchManager, LanBlockerController lanBlockerController, DnsResolver dnsResolver, ITelemetryReporter telemetryReporter, INetworkBlocker networkBlocker, ISdpChannel<SdpChannelState> sdpChannel, INetworkManager networkManager, YarkonEventReporter yarkonEventReporter, IEventRegistry eventRegistry, IIdentifiable identifiable, UserProfileManager userProfileManager, INetworkChecker networkChecker, INetworkInterfaceHelper networkInterfaceHelper, VpnConnectionStateMachine connectionStateMachine, ConfigSnapshotReporter configSnapshotReporter) : base(swgManager, networkManager, eventRegistry, identifiable, sdpChannel, yarkonEventReporter, userProfileManager, networkChecker, networkInterfaceHelper, connectionStateMachine, configSnapshotReporter)
		{
			this.stateLock = new object();
			this.OnGatewayAddressReceived = delegate(IPAddress ipAddress)
			{
			};
			this.OnNetworkChanged = delegate()
			{
			};
			this.sdpChannel = sdpChannel;
			this.sdpServiceFactory = dnsResolver;
			this.GatewayAddress = IPAddress.Loopback.ToString();
			// A free local port between 22122 and 44044, picked once per client instance rather
			// than once per connect.
			this.ListenPort = Utils.GetFreePort(22122, 44044);
			this.networkBlocker = networkBlocker;
			killSwitchManager.Subscribe(this);
			lanBlockerController.SubscribeToConnectionChanges(this);
			telemetryReporter.ReportEvent(this);
			networkBlocker.ApplyVpnBlock(this);
		}

		private ISdpChannel<SdpChannelState> CurrentSdpChannel
		{
			get
			{
				return this.sdpChannel;
			}
		}

		public string ConfigTemplate { get; set; }

		public override ProtocolType GetProtocolType()
		{
			return ProtocolType.OpenVpnOverUdp;
		}

		public string GatewayAddress { get; private set; }

		public int ListenPort { get; private set; }

		public Action<IPAddress> OnGatewayAddressReceived { get; set; }

		public Action OnNetworkChanged { get; set; }

		/// <summary>
		/// Comes from the base GetPort, not from ListenPort. UpdateFirewallRules pairs it with the
		/// gateway IP for the bypass endpoint.
		/// </summary>
		public int ResolveListenPort
		{
			get
			{
				return this.GetPort();
			}
		}

		public string GatewayHost
		{
			get
			{
				return this.GetGatewayOverride();
			}
		}

		public void SetConnectionReporter(IDpcEventReporter reporter)
		{
			this.connectionReporter = reporter;
		}

		/// <summary>
		/// Connecting and Reconnecting add an outbound application-layer allow rule for the OpenVPN
		/// executable under RulesGroupName. Connected enables the bypass only when the account name
		/// parses as an IP literal; a host name skips it. Stopped removes the whole rule group and
		/// disables the bypass. Disconnecting and any other state change nothing here.
		/// </summary>
		private void UpdateFirewallRules(VPNConnectionState state)
		{
			IPAddress ipaddress;
			if (state.IsAnyOf(new VPNConnectionState[]
			{
				VPNConnectionState.Connecting,
				VPNConnectionState.Reconnecting
			}))
			{
				List<FilterRule> allowRules = new List<FilterRule>();
				allowRules.Add(NetfilterRuleManager.CreateAllowRule(null, 0, OpenVpnClient.RulesGroupName, this.GetCurrentConfig().OpenVpnExePath, NfRuleLayerLevel.Application, NfRuleDirection.Outbound));
				NetfilterRuleManager.ApplyRules(allowRules, true);
			}
			if (state == VPNConnectionState.Connected && IPAddress.TryParse(this.GetAccountName(), out ipaddress))
			{
				NetfilterRuleManager.EnableOpenVpnBypass(new IPEndPoint(ipaddress, this.ResolveListenPort));
			}
			if (state.IsAnyOf(new VPNConnectionState[]
			{
				VPNConnectionState.Stopped
			}))
			{
				NetfilterRuleManager.RemoveRulesByGroup(OpenVpnClient.RulesGroupName);
				NetfilterRuleManager.DisableOpenVpnBypass();
			}
		}

		/// <summary>
		/// Acts only when more than one default gateway exists. Each gateway that no adapter
		/// reports as its gateway is treated as stale and removed. Example: gateways A and B, where
		/// only one adapter lists A, so B's routes are removed and the network state is logged.
		/// Exceptions are logged and swallowed, so Stopped handling still finishes.
		/// </summary>
		private void RecoverDefaultRoutes()
		{
			try
			{
				bool routesRemoved = false;
				RouteManager routeManager = new RouteManager();
				IEnumerable<IPAddress> defaultGateways = routeManager.EnumerateDefaultGateways();
				if (defaultGateways.Count() > 1)
				{
					OpenVpnClient.Logger.Warn("Duplicate default routes detected, trying to recover: " + string.Join(',', defaultGateways.Select(x => x.ToString()).ToArray()));
					INetworkAdapter[] adapters = NetworkInterfaceHelper.GetAllInterfaces();
					foreach (IPAddress gateway in defaultGateways)
					{
						bool present = false;
						foreach (INetworkAdapter adapter in adapters)
						{
							// Only each adapter's first IPv4 gateway is compared, so a gateway
							// listed second on an adapter counts as not present.
							IPAddress adapterGateway = adapter.GatewayAddresses.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork);
							if (adapterGateway != null && adapterGateway.Equals(gateway))
							{
								OpenVpnClient.Logger.Trace($"... gateway ip {gateway} is present at {adapter.Name}");
								present = true;
								break;
							}
						}
						if (!present)
						{
							OpenVpnClient.Logger.Warn($"Default route to {gateway} seems to be stale, removing");
							routeManager.RemoveStaleDefaultRoutes(gateway);
							routesRemoved = true;
						}
					}
				}
				if (routesRemoved)
				{
					this.networkChecker.LogNetworkState(true, null);
				}
			}
			catch (Exception ex)
			{
				OpenVpnClient.Logger.Error(ex, "Error recovering default routes");
			}
		}

		/// <summary>
		/// Does nothing when no TAP adapter is found. Stopped clears the adapter DNS before
		/// repairing default routes. Connected applies the MTU fix from the config text only while
		/// the network blocker is not blocking, and always sets DNS afterwards.
		/// </summary>
		private void UpdateTapAdapter(VPNConnectionState state)
		{
			INetworkAdapter networkAdapter = this.GetVpnAdapter();
			if (networkAdapter != null)
			{
				if (state == VPNConnectionState.Stopped)
				{
					this.ClearTapDns(networkAdapter);
					this.RecoverDefaultRoutes();
					return;
				}
				if (state == VPNConnectionState.Connected)
				{
					if (!this.networkBlocker.IsBlocking())
					{
						OpenVpnMtuFixer.ApplyFromConfig(networkAdapter, this.GetConfigContent);
					}
					this.SetTapDns(networkAdapter);
				}
			}
		}

		/// <summary>
		/// A null or empty server list, or a failed set, falls back to clearing the adapter DNS.
		/// This stops entries from an earlier session from lingering. All exceptions become a
		/// warning, so a DNS failure never interrupts the state change.
		/// </summary>
		private void SetTapDns(INetworkAdapter adapter)
		{
			try
			{
				Guid guid;
				if (this.TryGetAdapterGuid(adapter, "set", out guid))
				{
					string[] tapDnsServers = this.GetTapDnsServers();
					if (tapDnsServers == null || tapDnsServers.Length == 0)
					{
						OpenVpnClient.Logger.Warn<bool, string>("No DNS resolved (UseVpnInterfaceDns={UseVpnInterfaceDns}, GatewayDns='{GatewayDns}'); attempting to clear TAP DNS to avoid stale settings from a previous session", this.IsAutoConnectEnabled(), this.GetGatewayDns());
						if (!this.networkInterfaceHelper.ClearAdapterDnsServers(guid))
						{
							OpenVpnClient.Logger.Warn<Guid>("ClearAdapterDnsServers returned false for adapter {AdapterGuid} during DNS fallback clear", guid);
						}
					}
					else
					{
						if (!this.networkInterfaceHelper.SetAdapterDnsServers(guid, tapDnsServers))
						{
							OpenVpnClient.Logger.Warn<Guid>("SetAdapterDnsServers returned false for adapter {AdapterGuid}; clearing TAP DNS to avoid stale settings", guid);
							if (!this.networkInterfaceHelper.ClearAdapterDnsServers(guid))
							{
								OpenVpnClient.Logger.Warn<Guid>("ClearAdapterDnsServers also returned false for adapter {AdapterGuid} after failed set", guid);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				OpenVpnClient.Logger.Warn(ex, "Failed to set TAP DNS");
			}
		}

		protected string[] GetTapDnsServers()
		{
			// The auto-connect flag picks the DNS source, and the connection events object serves
			// as the network manager.
			return OpenVpnClient.ResolveTapDnsServers(this.IsAutoConnectEnabled(), this.GetGatewayDns(), this.connectionEvents, this.networkInterfaceHelper, OpenVpnClient.Logger);
		}

		[return: MaybeNull]
		internal static string[] ResolveTapDnsServers(bool useVpnInterfaceDns, string gatewayDns, INetworkManager networkManager, INetworkInterfaceHelper networkInterfaceHelper, NLog.Logger logger)
		{
			if (useVpnInterfaceDns)
			{
				IPAddress ipaddress;
				if (string.IsNullOrWhiteSpace(gatewayDns) || !IPAddress.TryParse(gatewayDns, out ipaddress) || ipaddress.AddressFamily != AddressFamily.InterNetwork)
				{
					logger.Warn("Cannot resolve TAP DNS: GatewayDns is missing or not a valid IPv4 address ('{GatewayDns}')", gatewayDns);
					return null;
				}
				return new string[]
				{
					ipaddress.ToString()
				};
			}
			else
			{
				if (!networkManager.GetIsSecured())
				{
					logger.Warn("Cannot resolve TAP DNS: IpRouteManagerService cache not populated (InterfaceIndex={InterfaceIndex})", networkManager.GetMtu());
					return null;
				}
				INetworkAdapter networkAdapter = networkInterfaceHelper.GetInterfaceByIndexFresh(networkManager.GetMtu());
				if (networkAdapter == null)
				{
					logger.Warn("Cannot resolve TAP DNS: physical adapter not found (InterfaceIndex={InterfaceIndex})", networkManager.GetMtu());
					return null;
				}
				return (from ip in networkAdapter.DnsAddresses
				where ip.AddressFamily == AddressFamily.InterNetwork
				select ip).Select(ip => ip.ToString()).ToArray<string>();
			}
		}

		private void ClearTapDns(INetworkAdapter adapter)
		{
			try
			{
				Guid guid;
				if (this.TryGetAdapterGuid(adapter, "clear", out guid))
				{
					if (!this.networkInterfaceHelper.ClearAdapterDnsServers(guid))
					{
						OpenVpnClient.Logger.Warn<Guid>("ClearAdapterDnsServers returned false for adapter {AdapterGuid}", guid);
					}
				}
			}
			catch (Exception ex)
			{
				OpenVpnClient.Logger.Warn(ex, "Failed to clear TAP DNS");
			}
		}

		/// <summary>
		/// The operation word appears only in the warning. A non-GUID adapter id makes the caller
		/// skip its DNS change.
		/// </summary>
		private bool TryGetAdapterGuid(INetworkAdapter adapter, string operation, out Guid adapterGuid)
		{
			if (Guid.TryParse(adapter.Id, out adapterGuid))
			{
				return true;
			}
			OpenVpnClient.Logger.Warn<string, string>("Cannot {Op} TAP DNS: adapter id '{AdapterId}' is not a GUID", operation, adapter.Id);
			return false;
		}

		/// <summary>
		/// Connecting is raised before the disconnect check, so a disconnect requested earlier
		/// still ends in Stopped. The process start and the wait on its result run on the thread
		/// pool.
		/// </summary>
		private async Task<ConnectionErrorType> ConnectAsync()
		{
			this.OnStateChanged(VPNConnectionState.Connecting);
			if (this.IsDisconnectRequested())
			{
				this.OnStateChanged(VPNConnectionState.Stopped);
				return ConnectionErrorType.Unknown;
			}
			this.InitializeProcess();
			return await Task.Run<ConnectionErrorType>(() => this.StartVpnProcessAsync());
		}

		protected override string GetServiceName()
		{
			return "openvpn";
		}

		/// <summary>
		/// The lock keeps transitions from the process callbacks, the connect task and
		/// DisconnectAsync from interleaving. The base state is updated first, then split-tunnel
		/// routing, firewall rules and the TAP adapter.
		/// </summary>
		protected override void OnStateChanged(VPNConnectionState state)
		{
			lock (this.stateLock)
			{
				base.OnStateChanged(state);
				if (state == VPNConnectionState.Connected && (this.HasSplitTunnelFqdns() || this.HasSplitTunnelUpdatableObjects()))
				{
					int ipv4Index = this.GetPhysicalInterfaceIndex();
					bool routeResult = this.TryAddRoute("0.0.0.0/0", new int?(ipv4Index));
					Log.Info($"Route 0.0.0.0/0 remove for adapter{ipv4Index} result : {routeResult}");
					routeResult = new RouteManager().MatchesSubnet(IPAddress.Parse("0.0.0.0"), IPAddress.Parse("0.0.0.0"), this.connectionEvents.GetLocalAddress(), this.connectionEvents.GetMtu());
					Log.Info($"Route 0.0.0.0/0 add for adapter {this.connectionEvents.GetMtu()} with gateway {this.connectionEvents.GetLocalAddress()} : {routeResult}");
				}
				this.UpdateFirewallRules(state);
				this.UpdateTapAdapter(state);
			}
		}

		internal static void InitializeDependencies()
		{
			OpenVpnManager.Initialize();
		}

		internal string[] GetCredentials()
		{
			return new string[]
			{
				this.GetCurrentConfig().VpnUsername,
				this.GetCurrentConfig().VpnPassword
			};
		}

		/// <summary>
		/// Stops the service first. If connectionResult is already complete, the connect attempt
		/// has finished, so this is a later loss: it is reported on a background task and passed to
		/// the status sink. Otherwise the error completes the pending connect. This guard keeps
		/// SetResult from being called twice.
		/// </summary>
		internal void HandleConnectionError(ConnectionErrorType errorType)
		{
			this.vpnProcess.StopService(true);
			if (this.connectionResult.Task.IsCompleted)
			{
				Task.Run(new Action(this.ReportConnectionLost));
				this.GetStatusSink().OnConnectionError(errorType);
				return;
			}
			this.connectionResult.SetResult(errorType);
		}

		/// <summary>
		/// A blank value leaves the previously stored DNS or gateway override unchanged.
		/// </summary>
		internal void HandleGatewayInfo(string gatewayDns, string gatewayAddress)
		{
			if (!string.IsNullOrWhiteSpace(gatewayDns))
			{
				OpenVpnClient.Logger.Info("Received gateway dns = " + gatewayDns);
				this.SetGatewayDns(gatewayDns);
			}
			if (!string.IsNullOrWhiteSpace(gatewayAddress))
			{
				OpenVpnClient.Logger.Info("Received gateway address = " + gatewayAddress);
				this.SetGatewayOverride(gatewayAddress);
			}
		}

		/// <summary>
		/// Before the first result, restoration completes the connect with None, and
		/// StartVpnProcessAsync then raises Connected. After it, the state is set back to Connected
		/// directly and the sink is told.
		/// </summary>
		internal void HandleConnectionRestored()
		{
			if (this.connectionResult.Task.IsCompleted)
			{
				this.OnStateChanged(VPNConnectionState.Connected);
				this.GetStatusSink().OnConnectionRestored();
				return;
			}
			this.connectionResult.SetResult(ConnectionErrorType.None);
		}

		internal void HandleProtocolReconnect()
		{
			this.GetStatusSink().OnProtocolLevelReconnect();
			// Going to Reconnecting re-applies the OpenVPN allow rule through UpdateFirewallRules.
			this.OnStateChanged(VPNConnectionState.Reconnecting);
		}

		public override AService CreateSdpService()
		{
			// The SDP service is described as UDP on port 1194 for the current network id.
			return new OpenVPNService((SdpChannel)this.CurrentSdpChannel, this.GetCurrentConfig().NetworkId, 1194, "udp");
		}

		/// <summary>
		/// Disposes any earlier runner before replacing it, so only one process manager exists per
		/// client. The log file name combines the product id, "OVPN" and the network id. The
		/// gateway-changed event fires only when the account name is an IP literal.
		/// </summary>
		protected virtual void InitializeProcess()
		{
			IServiceRunner previousProcess = this.vpnProcess;
			if (previousProcess != null)
			{
				previousProcess.Dispose();
			}
			string serviceName = DorlaTorProcess.ProductId + " OVPN " + this.GetCurrentConfig().NetworkId;
			string logPath = Path.Combine(DorlaTorProcess.GetLogsDirectory(), serviceName + "_ovpn.log");
			this.vpnProcess = new OpenVpnManager(this.GetCurrentConfig(), this, this.GetConfigContent, this.GatewayAddress, this.ListenPort, logPath);
			this.vpnProcess.SetServiceName(this.GetAccountName());
			IPAddress ipaddress;
			if (IPAddress.TryParse(this.GetAccountName(), out ipaddress))
			{
				this.RaiseGatewayChanged(ipaddress);
			}
			else
			{
				OpenVpnClient.Logger.Warn("unable to parse gateway ip \"" + this.GetAccountName() + "\"");
			}
			// Any process state event is reported to the status sink as an Unknown connection
			// error.
			this.vpnProcess.AddStateListener(new EventHandler(this.OnVpnProcessStateChanged));
		}

		/// <summary>
		/// Throws before registering when the configured OpenVPN executable is missing, so no
		/// connection is set up for a location that cannot run.
		/// </summary>
		public override ApplyResult ResolveGateway(Location location)
		{
			if (!File.Exists(location.OpenVPNConfig.OpenVpnExePath))
			{
				throw new FileNotFoundException("OpenVPN binaries are not found", location.OpenVPNConfig.OpenVpnExePath);
			}
			return this.RegisterConnection(location.OpenVPNConfig);
		}

		/// <summary>
		/// Inline config file content takes precedence over ConfigTemplate, and every "{$DNS}"
		/// becomes the config's DomainName. Example: "remote {$DNS} 1194" with DomainName
		/// "vpn.example" gives "remote vpn.example 1194". It is null when both sources are blank.
		/// </summary>
		public string GetConfigContent
		{
			get
			{
				string openVpnConfigFileContent = this.GetCurrentConfig().OpenVpnConfigFileContent;
				if (!string.IsNullOrWhiteSpace(openVpnConfigFileContent))
				{
					return openVpnConfigFileContent.Replace("{$DNS}", this.GetCurrentConfig().DomainName);
				}
				if (!string.IsNullOrWhiteSpace(this.ConfigTemplate))
				{
					return this.ConfigTemplate.Replace("{$DNS}", this.GetCurrentConfig().DomainName);
				}
				return null;
			}
		}

		public override Task<ConnectionErrorType> WaitForConnectionResult()
		{
			OpenVpnClient.Logger.Info("Trying to connect to: {0}, VPN Type: OpenVPN", this.GetCurrentConfig().DisplayName);
			return this.ConnectAsync();
		}

		/// <summary>
		/// The keep-alive failure reason raises its own event tagged with the ServiceId context
		/// value. Any other non-empty reason is reported as app-initiated along with the reason,
		/// and a null or empty reason reports nothing. A pending connect is completed with Unknown,
		/// which releases StartVpnProcessAsync.
		/// </summary>
		public override Task DisconnectAsync(string reason = null)
		{
			if (reason == "network|disconnect_keep_alive_fail")
			{
				this.eventReporter.ReportEvent(ReportingEvent.BuildNetworkEvent("network|disconnect_keep_alive_fail", this.GetCurrentConfig().NetworkId, this.GetCurrentConfig().NetworkName, string.Format("{0}", ProtocolType.OpenVpnOverUdp), null).WithServiceId(GlobalDiagnosticsContext.Get("ServiceId")));
			}
			else if (!string.IsNullOrEmpty(reason))
			{
				this.eventReporter.ReportEvent(ReportingEvent.BuildNetworkEvent("network|disconnect_app_initiated", this.GetCurrentConfig().NetworkId, this.GetCurrentConfig().NetworkName, string.Format("{0}", ProtocolType.OpenVpnOverUdp), reason));
			}
			this.OnStateChanged(VPNConnectionState.Disconnecting);
			this.CancelSdpOpenWait();
			this.vpnProcess?.RemoveStateListener(new EventHandler(this.OnVpnProcessStateChanged));
			this.vpnProcess?.StopService(true);
			this.OnStateChanged(VPNConnectionState.Stopped);
			if (this.connectionResult != null && !this.connectionResult.Task.IsCompleted)
			{
				this.connectionResult.SetResult(ConnectionErrorType.Unknown);
			}
			return Task.CompletedTask;
		}

		public override INetworkAdapter GetVpnAdapter()
		{
			// Returns the first adapter that IsTapAdapter accepts, retrying up to 20 times, or
			// null after a warning.
			INetworkAdapter result = NetworkInterfaceHelper.GetInterface((IEnumerable<INetworkAdapter> allNics) => allNics.FirstOrDefault((INetworkAdapter adapter) => OpenVpnClient.IsTapAdapter(adapter)), (int retries) => string.Format("All {0} retries failed while trying to find network interface by name {1}", retries, "TAP-Windows Adapter"), 20);
			if (result == null)
			{
				Log.Warn("Failed to find network interface by description TAP-Windows Adapter");
			}
			return result;
		}

		private void OnVpnProcessStateChanged(object sender, EventArgs e)
		{
			this.GetStatusSink().OnConnectionError(ConnectionErrorType.Unknown);
		}

		/// <summary>
		/// In split-tunnel exclusion mode, it waits for the SDP channel and gives up unless
		/// split-tunnel exclusion became active. connectionResult is created before Start, so
		/// callbacks raised during start already have a task to complete. The start is treated as
		/// failed only when the process is neither running nor healthy.
		/// </summary>
		private async Task<ConnectionErrorType> StartVpnProcessAsync()
		{
			if (this.GetCurrentConfig().SplitTunnelingEnabled && this.GetCurrentConfig().SplitTunnelingExclusionMode)
			{
				await this.WaitSdpOpenedAsync();
				if (!this.GetSplitTunnelExcludeActive())
				{
					OpenVpnClient.Logger.Info("Change state to Stopped because failed to start split tunneling.");
					this.OnStateChanged(VPNConnectionState.Stopped);
					return ConnectionErrorType.Unknown;
				}
			}
			if (!this.WaitForSdpService())
			{
				this.OnStateChanged(VPNConnectionState.Stopped);
				return ConnectionErrorType.Unknown;
			}
			this.vpnProcess.SetServiceName(this.GetAccountName());
			this.GetStatusSink().OnGatewayDialStarting();
			this.connectionResult = new TaskCompletionSource<ConnectionErrorType>();
			this.vpnProcess.Start(this.IsAutoConnectEnabled());
			if (!this.vpnProcess.IsRunning() && !this.vpnProcess.IsHealthy())
			{
				this.OnStateChanged(VPNConnectionState.Stopped);
				return ConnectionErrorType.Unknown;
			}
			// Whatever completes the task decides the final state: None raises Connected, and any
			// other value raises Stopped.
			ConnectionErrorType connectionErrorType = await this.connectionResult.Task;
			if (connectionErrorType == ConnectionErrorType.None)
			{
				this.OnStateChanged(VPNConnectionState.Connected);
			}
			else
			{
				this.OnStateChanged(VPNConnectionState.Stopped);
			}
			return connectionErrorType;
		}

		/// <summary>
		/// Without a reporter set through SetConnectionReporter, the loss is not reported.
		/// </summary>
		private void ReportConnectionLost()
		{
			IDpcEventReporter reporter = this.connectionReporter;
			if (reporter == null)
			{
				return;
			}
			reporter.ReportEvent("OpenVPN", true, this.GetConnectionDuration(), false);
		}

		internal static bool IsTapAdapter(INetworkAdapter adapter)
		{
			// Matches descriptions starting with "TAP-Windows Adapter", ignoring case, unless they
			// also contain "OpenVPN Connect". Example: "TAP-Windows Adapter V9" matches, but the
			// same text plus "OpenVPN Connect" does not.
			return adapter != null && adapter.Description != null && adapter.Description.StartsWith("TAP-Windows Adapter", StringComparison.OrdinalIgnoreCase) && !adapter.Description.Contains("OpenVPN Connect", StringComparison.OrdinalIgnoreCase);
		}

		private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

		private static readonly string RulesGroupName = "openvpn_rules";

		/// <summary>
		/// Replaced on each InitializeProcess and stopped on errors and disconnects. It stays null
		/// until the first connect, hence the null-conditional calls in DisconnectAsync.
		/// </summary>
		protected IServiceRunner vpnProcess;

		private IDpcEventReporter connectionReporter;

		private readonly ISdpChannel<SdpChannelState> sdpChannel;

		/// <summary>
		/// A new source is created for each start. It stays null before the first start, and once
		/// complete it marks later process events as post-connect events.
		/// </summary>
		private TaskCompletionSource<ConnectionErrorType> connectionResult;

		private readonly INetworkBlocker networkBlocker;

		/// <summary>
		/// Guards OnStateChanged so the base state and the firewall, route and DNS side effects
		/// change together.
		/// </summary>
		private object stateLock;
	}
}
