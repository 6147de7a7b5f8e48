/*
 * Runs a VPN connection through an external OpenVPN process and moves it through its connection
 * states. A connect attempt reports Connecting, builds a process wrapper from the config text,
 * starts it, and awaits a per-attempt completion source. That source is completed by whichever
 * comes first of ReportConnectionError, HandleConnectionRestored or DisconnectAsync. Each state
 * change goes through OnStateChanged under one lock, which first lets the base class handle it,
 * then may rewrite the default route, then updates WFP filters and TAP adapter settings in that
 * order. InitializeProcess must run before OnConnect, because OnConnect uses the wrapper it
 * creates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using App.UserProfiles;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Sdp.Services;
using DorlaTor.Core.Sdp.Services.Patterns;
using DorlaTor.Core.Vpn;
using AsyncTask = System.Threading.Tasks.Task;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Service.NetworkFiltering;

namespace OpenVpnClient
{
	public class OpenVpnConnection : VpnManagerBase<OpenVPNConfig>
	{
		static readonly Logger Logger = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Description prefix that IsTapAdapter matches against; it also appears in the lookup log
		/// messages.
		/// </summary>
		private static readonly string TAP_ADAPTER = "TAP-Windows Adapter";
		/// <summary>
		/// Filter name under which the outbound app filter is added while connecting and removed on
		/// Disconnected.
		/// </summary>
		private static readonly string _openVpnRulesFilter = "openvpn_rules";
		protected VpnProcessWrapper OpenVpnProcess;
		private readonly ISdpChannel<SdpChannelState> _sdpChannel;
		/// <summary>
		/// A new source is created for each connect attempt; it is null until the first attempt,
		/// which is why DisconnectAsync checks it for null.
		/// </summary>
		private TaskCompletionSource<ConnectionErrorType> _stateChangeCompletionSource;
		/// <summary>
		/// Serializes OnStateChanged so route, filter and adapter updates for different states do
		/// not interleave.
		/// </summary>
		private object _lock;
		private string _configFileOverride;
		private string _managementAddress;
		private int _managementPort;
		/// <summary>
		/// Starts as a no-op delegate, so the getter returns a callable handler until a caller
		/// replaces it.
		/// </summary>
		private Action<IPAddress> _gatewayAddressHandler = delegate { };
		private Action _connectionRestoredHandler = delegate { };

		private ISdpChannel<SdpChannelState> GetSdpChannel()
		{
			return _sdpChannel;
		}

		public string GetConfigFileOverride()
		{
			return _configFileOverride;
		}

		public void SetConfigFileOverride(string configFileOverride)
		{
			_configFileOverride = configFileOverride;
		}

		public override ProtocolType GetProtocolType()
		{
			return ProtocolType.OpenVPN;
		}

		public string GetManagementAddress()
		{
			return _managementAddress;
		}

		private void SetManagementAddress(string managementAddress)
		{
			_managementAddress = managementAddress;
		}

		public int GetManagementPort()
		{
			return _managementPort;
		}

		private void SetManagementPort(int managementPort)
		{
			_managementPort = managementPort;
		}

		public Action<IPAddress> GetGatewayAddressHandler()
		{
			return _gatewayAddressHandler;
		}

		public void SetGatewayAddressHandler(Action<IPAddress> handler)
		{
			_gatewayAddressHandler = handler;
		}

		public Action GetConnectionRestoredHandler()
		{
			return _connectionRestoredHandler;
		}

		public void SetConnectionRestoredHandler(Action handler)
		{
			_connectionRestoredHandler = handler;
		}

		public int GetPortNumber()
		{
			return GetRemotePort();
		}

		public string GetConfigOverride()
		{
			return GetOpenVpnConfigOverride();
		}

		public OpenVpnConnection(SwgPolicyService swgPolicyService, InterfaceMetricManager interfaceMetricManager, NetworkStateHandler networkStateHandler,
			ConnectivityMonitor connectivityMonitor, DefaultRouteRecoveryHelper defaultRouteRecoveryHelper, ISdpChannel<SdpChannelState> channel,
			RoutesManager routesManager, HostNetworkInfo hostNetworkInfo, DeviceInfo deviceInfo, CanConnectManager canConnectManager,
			UserProfileService userProfileService, RouteConfiguration routeConfiguration, INetworkInterfaceHelper networkHelper, TrustedNetworkManager trustedNetworkManager) : base(swgPolicyService, routesManager, deviceInfo, canConnectManager, channel, hostNetworkInfo, userProfileService, routeConfiguration, networkHelper, trustedNetworkManager)
		{
			_lock = new object();
			Logger.Info("connectivityMonitor !!!");
			_sdpChannel = channel;
			ConnectivityMonitor = connectivityMonitor;
			SetManagementAddress(IPAddress.Loopback.ToString());
			// The port is chosen once per instance from the free ports in the 22122 to 44044 range
			// and is reused for every process this instance creates.
			SetManagementPort(Utils.GetFreePort(22122, 44044));
			interfaceMetricManager.AddListener(this);
			networkStateHandler.AddListener(this);
			defaultRouteRecoveryHelper.AddListener(this);
		}

		/// <summary>
		/// Acts by state: Connecting or Reconnecting adds an outbound app filter for the OpenVPN
		/// executable, Connected adds endpoint filters, Disconnected removes the app filter and the
		/// whitelist, and any other state changes nothing.
		/// </summary>
		private void AddOpenVpnFilters(VPNConnectionState connectionState)
		{
			if (connectionState.IsAnyOf(VPNConnectionState.Connecting, VPNConnectionState.Reconnecting))
			{
				var filters = new List<NfFilterInfo>
				{
					WfpNetworkFiltering.CreateAppFilter(null, 0, _openVpnRulesFilter, GetConfig().OpenVpnExePath, NfRuleLayerLevel.Application, NfRuleDirection.Outbound)
				};
				WfpNetworkFiltering.AddFilters(filters, true);
			}

			// If the stored gateway string does not parse as an IP, no endpoint filter is added;
			// the port comes from the base class's remote port.
			if (connectionState == VPNConnectionState.Connected && IPAddress.TryParse(GetGatewayAddress(), out var gatewayAddress))
			{
				WfpNetworkFiltering.AddOpenVpnFilters(new IPEndPoint(gatewayAddress, GetPortNumber()));
			}

			if (connectionState.IsAnyOf(VPNConnectionState.Disconnected))
			{
				WfpNetworkFiltering.RemoveFilter(_openVpnRulesFilter);
				WfpNetworkFiltering.RemoveWhitelist();
			}
		}

		private void RecoverDefaultRoutes()
		{
			try
			{
				var routesRemoved = false;
				var networkHelper = new ReachabilityChecker();
				var defaultRoutes = networkHelper.GetDefaultRoutesIp();
				if (defaultRoutes.Count() > 1)
				{
					Logger.Warn("Duplicate default routes detected, trying to recover: " + string.Join(',', defaultRoutes.Select(x => x.ToString()).ToArray()));

					var networkInterfaces = NetworkInterfaceHelper.GetAllInterfaces();
					foreach (var defaultRoute in defaultRoutes)
					{
						var nicFound = false;
						foreach (var networkInterface in networkInterfaces)
						{
							var gateway = networkInterface.GetIPProperties().GatewayAddresses.FirstOrDefault(x => x.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
							if (gateway != null && gateway.Address.Equals(defaultRoute))
							{
								Logger.Debug($"... gateway ip {defaultRoute} is present at {networkInterface.Name}");
								nicFound = true;
								break;
							}
						}

						if (!nicFound)
						{
							Logger.Warn($"Default route to {defaultRoute} seems to be stale, removing");
							networkHelper.RemoveDefaultRouteByGateway(defaultRoute);
							routesRemoved = true;
						}
					}
				}

				// The process restarts only after at least one route was removed; any exception is
				// logged and swallowed, so state handling continues.
				if (routesRemoved)
				{
					ProcessController.Restart(true, null);
				}
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Error recovering default routes");
			}
		}

		/// <summary>
		/// Does nothing when no TAP adapter is found. Disconnected triggers stale-route recovery,
		/// and Connected applies the tunnel MTU derived from the config text.
		/// </summary>
		private void ApplyTapAdapterSettings(VPNConnectionState connectionState)
		{
			var adapter = FindTapAdapter();
			if (adapter == null)
			{
				return;
			}

			if (connectionState == VPNConnectionState.Disconnected)
			{
				RecoverDefaultRoutes();
			}

			if (connectionState == VPNConnectionState.Connected)
			{
				TunnelMtuAdjuster.ApplyTunnelMtu(adapter.Name, BuildConfigText());
				return;
			}
		}

		/// <summary>
		/// Connecting is reported before anything else, so the app filter is in place. A blocked
		/// connection goes straight to Disconnected and never creates a process. OnConnect runs on
		/// the thread pool.
		/// </summary>
		private async Task<ConnectionErrorType> StartConnectAsync()
		{
			OnStateChanged(VPNConnectionState.Connecting);
			if (IsConnectionBlocked())
			{
				OnStateChanged(VPNConnectionState.Disconnected);
				return ConnectionErrorType.OpenVPNError;
			}

			InitializeProcess();
			return await Task.Run(() => OnConnect());
		}

		protected override string GetVpnTypeName()
		{
			return "openvpn";
		}

		protected override void OnStateChanged(VPNConnectionState connectionState)
		{
			lock (_lock)
			{
				base.OnStateChanged(connectionState);
				if (connectionState == VPNConnectionState.Connected)
				{
					if (IsSplitTunnelingActive() || IsLocalNetworkAccessEnabled())
					{
						var adapterIndex = GetPhysicalInterface().GetIPProperties().GetIPv4Properties().Index;
						var result = RemoveRoute("0.0.0.0/0", adapterIndex);
						BaseLogger.Info($"Route 0.0.0.0/0 remove for adapter{adapterIndex} result : {result}");
						result = new ReachabilityChecker().AddRoute(IPAddress.Parse("0.0.0.0"), IPAddress.Parse("0.0.0.0"), DefaultRoute.GetGateway(), DefaultRoute.GetInterfaceIndex());
						BaseLogger.Info($"Route 0.0.0.0/0 add for adapter {DefaultRoute.GetInterfaceIndex()} with gateway {DefaultRoute.GetGateway()} : {result}");
					}
				}

				// Filters and adapter settings are applied for every state, inside the lock and
				// after the base class has handled the change.
				AddOpenVpnFilters(connectionState);
				ApplyTapAdapterSettings(connectionState);
			}
		}

		private async Task<ConnectionErrorType> OnConnect()
		{
			try
			{
				BasicLogger.StartFlow("VPN CONNECT");
				// Split tunneling in exclusion mode must be set up before the process starts; if
				// setup fails, the attempt ends as Disconnected with OpenVPNError.
				if (GetConfig().SplitTunnelingEnabled && GetConfig().SplitTunnelingExclusionMode)
				{
					await CanConnectSplitTunneling();

					if (!SetupSplitTunneling())
					{
						Logger.Info("Cange state to Stopped becayse fail to start split tunneling.");
						OnStateChanged(VPNConnectionState.Disconnected);
						return ConnectionErrorType.OpenVPNError;
					}
				}

				if (PrepareConnection())
				{
					OpenVpnProcess.SetRemoteGateway(GetGatewayAddress());
					// The source is created before Start, so a result reported while the process
					// is starting up goes to this attempt.
					_stateChangeCompletionSource = new TaskCompletionSource<ConnectionErrorType>();
					OpenVpnProcess.Start(IsStrictDnsProtection());
					// The attempt fails early only when both WaitToClose and WaitToReady return
					// false; otherwise it waits for a reported result.
					if (!OpenVpnProcess.WaitToClose() && !OpenVpnProcess.WaitToReady())
					{
						OnStateChanged(VPNConnectionState.Disconnected);
						return ConnectionErrorType.OpenVPNError;
					}

					// None leads to Connected; any other error leads to Disconnected and is
					// returned to the caller unchanged.
					var error = await _stateChangeCompletionSource.Task;
					if (error == ConnectionErrorType.None)
					{
						OnStateChanged(VPNConnectionState.Connected);
					}
					else
					{
						OnStateChanged(VPNConnectionState.Disconnected);
					}

					return error;
				}
				else
				{
					OnStateChanged(VPNConnectionState.Disconnected);
					return ConnectionErrorType.OpenVPNError;
				}
			}
			finally
			{
				// Runs on every exit path, including exceptions, so each started flow is finished.
				BasicLogger.FinishFlow("VPN CONNECT");
			}
		}

		internal static void InitializeDependencies()
		{
			OpenVPNProcessWrapper.Initialize();
		}

		internal string[] GetCredentials()
		{
			// Index 0 holds the username and index 1 the password.
			return new[] { GetConfig().VpnUsername, GetConfig().VpnPassword };
		}

		/// <summary>
		/// The process is closed first. An error reported while an attempt is pending becomes that
		/// attempt's result; once the attempt is complete, the error goes to the callbacks instead.
		/// </summary>
		internal void ReportConnectionError(ConnectionErrorType error)
		{
			OpenVpnProcess.FastClose(true);
			if (_stateChangeCompletionSource.Task.IsCompleted)
			{
				GetCallbacks().OnConnectionError(error);
			}
			else
			{
				_stateChangeCompletionSource.SetResult(error);
			}
		}

		internal void HandleGatewayInfo(string gatewayAddress, string ip)
		{
			// The gateway DNS is stored only under strict DNS protection, while the gateway
			// address is always stored.
			if (IsStrictDnsProtection())
			{
				Logger.Info("Received gateway dns = " + gatewayAddress);
				SetGatewayDns(gatewayAddress);
			}

			Logger.Info("Received gateway address = " + ip);
			SetGatewayAddress(ip);
		}

		/// <summary>
		/// A restore after connecting re-enters Connected and notifies the callbacks. During a
		/// pending attempt it completes the attempt with None, and OnConnect then sets Connected.
		/// </summary>
		internal void HandleConnectionRestored()
		{
			if (_stateChangeCompletionSource.Task.IsCompleted)
			{
				OnStateChanged(VPNConnectionState.Connected);
				GetCallbacks().OnConnectionRestored();
			}
			else
			{
				_stateChangeCompletionSource.SetResult(ConnectionErrorType.None);
			}
		}

		internal void OnProtocolRestart()
		{
			GetCallbacks().OnProtocolLevelReconnect();
			// Reconnecting makes AddOpenVpnFilters re-add the outbound app filter.
			OnStateChanged(VPNConnectionState.Reconnecting);
		}

		public override AService CreateService()
		{
			// The service is always created with port 1194 and udp.
			return new OpenVPNService((SdpChannel)GetSdpChannel(), GetConfig().NetworkId, 1194, "udp");
		}

		protected virtual void InitializeProcess()
		{
			// Any previous wrapper is disposed before a new one replaces it.
			OpenVpnProcess?.Dispose();
			var productId = DorlaTorProcess.ProductId;
			// For product "X" and network 7, the log file is "X OVPN 7_ovpn.log" in the logs
			// directory.
			var OpenVPNLogName = productId + " OVPN " + GetConfig().NetworkId;
			var logPath = Path.Combine(DorlaTorProcess.GetLogsDirectory(), OpenVPNLogName + "_ovpn.log");
			OpenVpnProcess = new OpenVPNProcessWrapper(GetConfig(), this, BuildConfigText(), GetManagementAddress(), GetManagementPort(), logPath);
			OpenVpnProcess.SetRemoteGateway(GetGatewayAddress());

			if (IPAddress.TryParse(GetGatewayAddress(), out var ipAddress))
			{
				OnDefaultGatewayReached(ipAddress);
			}
			else
			{
				Logger.Warn("unable to parse gateway ip \"" + GetGatewayAddress() + "\"");
			}
			// DisconnectAsync detaches this handler before closing the process, so a requested
			// shutdown does not report OpenVPNError.
			OpenVpnProcess.AddOnExit(OnOpenVPNExit);
		}

		public override VpnConnection CreateConnection(Location location)
		{
			// Fails fast with FileNotFoundException when the executable path does not exist.
			if (!File.Exists(location.OpenVPNConfig.OpenVpnExePath))
			{
				throw new FileNotFoundException("OpenVPN binaries are not found", location.OpenVPNConfig.OpenVpnExePath);
			}
			return BuildConnection(location.OpenVPNConfig);
		}

		/// <summary>
		/// Inline config content takes priority over the override, and null is returned if both are
		/// blank. Every "{$DNS}" is replaced with DomainName; for example, "dhcp-option DOMAIN
		/// {$DNS}" with DomainName "corp" becomes "dhcp-option DOMAIN corp".
		/// </summary>
		public string BuildConfigText()
		{
			var configFile = GetConfig().OpenVpnConfigFileContent;
			if (!string.IsNullOrWhiteSpace(configFile))
			{
				return configFile.Replace("{$DNS}", GetConfig().DomainName);
			}
			if (!string.IsNullOrWhiteSpace(GetConfigFileOverride()))
			{
				return GetConfigFileOverride().Replace("{$DNS}", GetConfig().DomainName);
			}
			return null;
		}

		public override Task<ConnectionErrorType> ConnectAsync()
		{
			Logger.Info("Trying to connect to: {0}, VPN Type: OpenVPN", GetConfig().DisplayName);
			return StartConnectAsync();
		}

		public override Task DisconnectAsync(string reason = null)
		{
			// The keep-alive reason is reported with the service id. Any other non-empty reason is
			// reported as app-initiated, and a null or empty reason is not reported.
			if (reason == "network|disconnect_keep_alive_fail")
			{
				Reporter.Report(ReportingEvent.BuildNetworkEvent("network|disconnect_keep_alive_fail", GetConfig().NetworkId, GetConfig().NetworkName, ProtocolType.OpenVPN.ToString()).WithServiceId(BasicLogger.LoggerDetails.ServiceId));
			}
			else if (!string.IsNullOrEmpty(reason))
			{
				Reporter.Report(ReportingEvent.BuildNetworkEvent("network|disconnect_app_initiated", GetConfig().NetworkId, GetConfig().NetworkName, ProtocolType.OpenVPN.ToString(), reason));
			}
			OnStateChanged(VPNConnectionState.Disconnecting);
			DeleteIPDefaultRoute();
			OpenVpnProcess?.RemoveOnExit(OnOpenVPNExit);

			OpenVpnProcess?.FastClose(true);
			OnStateChanged(VPNConnectionState.Disconnected);

			// Completing a pending attempt with OpenVPNError lets an awaiting OnConnect return;
			// OnConnect then reports Disconnected again.
			if (_stateChangeCompletionSource?.Task.IsCompleted == false)
			{
				_stateChangeCompletionSource.SetResult(ConnectionErrorType.OpenVPNError);
			}

			// All disconnect work runs synchronously, so the returned task is already complete.
			return AsyncTask.CompletedTask;
		}

		public override NetworkInterface FindTapAdapter()
		{
			// The lookup uses a retry count of 20, and null is returned if no interface matches.
			var openVPNAdapter = NetworkInterfaceHelper.GetInterface(allNics => allNics.FirstOrDefault(IsTapAdapter), retries => $"All {retries} retries failed while trying to find network interface by name {TAP_ADAPTER}", 20);
			if (openVPNAdapter == null)
			{
				BaseLogger.Warn("Failed to find network interface by description " + TAP_ADAPTER);
			}
			return openVPNAdapter;
		}

		private void OnOpenVPNExit(object sender, EventArgs e)
		{
			// Any process exit that is not detached by DisconnectAsync is reported as
			// OpenVPNError.
			GetCallbacks().OnConnectionError(ConnectionErrorType.OpenVPNError);
		}

		/// <summary>
		/// Matching is a case-insensitive prefix check. "TAP-Windows Adapter V9" matches, but a
		/// description containing "OpenVPN Connect" is rejected, and a null interface or
		/// description returns false.
		/// </summary>
		internal static bool IsTapAdapter(NetworkInterface networkInterface)
		{
			if (networkInterface == null || networkInterface.Description == null)
			{
				return false;
			}
			return networkInterface.Description.StartsWith(TAP_ADAPTER, StringComparison.OrdinalIgnoreCase)
				&& !networkInterface.Description.Contains("OpenVPN Connect", StringComparison.OrdinalIgnoreCase);
		}
	}
}
