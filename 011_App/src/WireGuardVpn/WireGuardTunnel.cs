/*
 * Runs a WireGuard tunnel as a Windows service whose configuration arrives over an SDP channel.
 * OnConnect queues RunWireguardTunnelService on the thread pool. That method waits for the SDP
 * service, during which OnSdpServiceOpened2 writes the config file, then installs and starts the
 * tunnel service, waits for the adapter and marks the connection Connected. A one-shot keep-alive
 * timer then polls `wg show` and calls RestartTunnelService after five consecutive failures.
 * Teardown disables keep-alive and queues StopWireguardTunnelService, which uninstalls the
 * service. The timer and the pool threads share a keep-alive-disabled flag and a failure counter
 * through Interlocked, and the base class's reconnecting flag acts as a cancel signal for the
 * connect thread.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Sdp.Models;
using DorlaTor.Core.Sdp.Services;
using DorlaTor.Core.Sdp.Services.Patterns;
using DorlaTor.Core.Vpn;
using DorlaTor.Core.WebApiInterface;
using VpnClient.Connection;

namespace WireGuardVpn
{
	public class WireGuardTunnel : VpnConnectionBase<WireGuardConfig>
	{
		/// <summary>
		/// Windows service name, the tunnel name with a "WireGuardTunnel$" prefix; sc.exe and every
		/// ServiceController here use it.
		/// </summary>
		string _wireGuardTunnelServiceName => $"WireGuardTunnel${GetConfig().TunnelName}";
		public override bool IsCustomRoutingRequired() => _splitTunneled;

		public override string GetGatewayInternalIp()
		{
			return base.GetGatewayInternalIp();
		}

		/// <summary>
		/// Stores the value and raises PublicIpChanged only when it differs from the current one
		/// and parses as an IP address.
		/// </summary>
		public override void SetGatewayInternalIp(string value)
		{
			if (base.GetGatewayInternalIp() != value)
			{
				base.SetGatewayInternalIp(value);
				if (IPAddress.TryParse(base.GetGatewayInternalIp(), out var ipAddress))
				{
					RaisePublicIpChanged(ipAddress);
				}
			}
		}

		/// <summary>
		/// Holds 1 when keep-alive checks are disabled and 0 otherwise. It is a long so that
		/// Interlocked can read and swap it across the timer and thread-pool threads.
		/// </summary>
		private long _disableKeepAliveConnectionCheck;
		private bool IsKeepAliveCheckDisabled => Interlocked.Read(ref _disableKeepAliveConnectionCheck) == 1;
		private void SetKeepAliveCheckDisabled(bool value) => Interlocked.Exchange(ref _disableKeepAliveConnectionCheck, value ? 1 : 0);

		private readonly Timer _keepAliveCheckTimer;
		/// <summary>
		/// Count of consecutive failed keep-alive checks; reaching 5 triggers RestartTunnelService.
		/// </summary>
		private long _keepAliveCheckFailures;
		/// <summary>
		/// Set from the SDP connection data in OnSdpServiceOpened2 and passed to route readjustment
		/// on Connected; it stays null if parsing failed.
		/// </summary>
		private IPAddress _clientAddress;
		private IPEndPoint _gatewayEndpoint;
		private readonly bool _splitTunneled;

		public WireGuardTunnel(WireGuardConfig config, SdpChannel sdpChannel)
			: base(sdpChannel)
		{
			ConnectionName = config.Name;
			ConnectionTag = config.NetworkId;
			SetConfig(config);
			_splitTunneled = config.SplitTunnelingEnabled;
			// Created stopped; ScheduleKeepAliveCheck arms it later.
			_keepAliveCheckTimer = new Timer(KeepAliveCheckTimerCallback, null, Timeout.Infinite, Timeout.Infinite);
			SubscribeToStateChanges();
		}

		/// <summary>
		/// A missing interface counts as Down.
		/// </summary>
		private OperationalStatus GetTunnelAdapterState() => GetTunnelInterface(false)?.OperationalStatus ?? OperationalStatus.Down;

		#region Connection handling
		public override void OnConnect()
		{
			// Clears the cancel flag left by any earlier cancelled attempt before starting a new
			// one.
			SetIsReconnecting(false);

			var tunnelAdapterState = GetTunnelAdapterState();
			if(tunnelAdapterState != OperationalStatus.Down)
			{
				Log.Trace("WG connect attempt returns since the tunnel is not Down");
				return;
			}

			if (GetIsReconnecting())
			{
				return;
			}
			SetConnectionState(VPNConnectionState.Initialized, null);
			OnBeforeConnect2();

			// The blocking service work runs on a pool thread so OnConnect returns at once.
			ThreadPool.QueueUserWorkItem(RunWireguardTunnelService);
		}

		public override void Teardown()
		{
			// The flag is set before the timer is stopped, so a callback already running sees it
			// in its finally and does not reschedule. RestartTunnelService's wait loops also check
			// it and exit.
			SetKeepAliveCheckDisabled(true);
			Log.Debug("Disabling keep-alive checks");
			_keepAliveCheckTimer.Change(Timeout.Infinite, Timeout.Infinite);
			CancelSdpOpenWait();
			ThreadPool.QueueUserWorkItem(StopWireguardTunnelService);
		}

		public override AService CreateSdpService()
		{
			return new WireguardService(GetSdpChannel(), GetConfig().NetworkId);
		}
		#endregion

		#region VPN state change handling
		protected override void OnStateChanged2(VPNConnectionState connectionState)
		{
			// Routes are readjusted only once the gateway internal IP parses.
			if (connectionState == VPNConnectionState.Connected && IPAddress.TryParse(GetGatewayInternalIp(), out var vpnServerIp))
			{
				TunnelRouter.ReadjustRoutes(_gatewayEndpoint, _clientAddress, vpnServerIp);
			}

			if (connectionState == VPNConnectionState.Disconnected)
			{
				TunnelRouter.RemoveNextHopRouteAddedByDorlaTor();
			}

			base.OnStateChanged2(connectionState);
		}

		protected override void OnSdpServiceOpened2(object sender, ServiceConnectionState state)
		{
			if (state == null)
			{
				base.OnSdpServiceOpened2(sender, null);
				return;
			}

			// A state of another class is logged and dropped without calling the base, so the base
			// open handling does not run.
			if (!(state is WireGuardServiceConnectionState wgState))
			{
				Log.Warn($"BUG: content is of a wrong class {state}");
				return;
			}

			var wgService = (WireguardService)sender;

			// Builds the config text from the connection data, the client private key and the
			// split-tunneling setting.
			var config = wgState.Connection.ToWireguardConfig(wgService.ClientPrivateKey, GetConfig().SplitTunnelingEnabled);

			Log.Info($"Writing new wireguard config to {GetConfig().ConfigFilePath} (st={GetConfig().SplitTunnelingEnabled})");

			try
			{
				FileHelper.WriteAllText(GetConfig().ConfigFilePath, config, Encoding.ASCII);
			}
			catch (Exception e)
			{
				Log.Error(e, $"Error writing to file {GetConfig().ConfigFilePath}: {e.Message}");
				// Rethrows so a failed write also skips the base handler and the address updates
				// below.
				throw;
			}
			if (CidrAddress.TryParse(wgState.Connection.ClientAddress, out var maskedAddress))
			{
				_clientAddress = maskedAddress.IPAddress();
			}
			if (IPEndPoint.TryParse(wgState.Connection.GatewayEndpoint, out var gwEndpoint))
			{
				_gatewayEndpoint = gwEndpoint;
			}
			if (IPAddress.TryParse(state.IpAddress, out var serverAddress))
			{
				RaisePublicIpChanged(serverAddress);
			}

			base.OnSdpServiceOpened2(sender, state);
		}
		#endregion

		public override NetworkInterface GetNetworkInterface()
		{
			return GetTunnelInterface(true);
		}

		private NetworkInterface GetTunnelInterface(bool checkExists)
		{
			return NetworkInterfaceHelper.GetInterfaceByName(GetConfig().TunnelName, 20, checkExists);
		}

		/// <summary>
		/// Cancels a connect still in Initialized by setting the reconnecting flag and cancelling
		/// the SDP wait. It then waits up to 30 s until either the tunnel service exists or the
		/// state reaches Disconnected. It returns true on timeout or Disconnected, and false when
		/// the service appeared, which tells StopWireguardTunnelService to go on and uninstall it.
		/// </summary>
		private bool CancelConnectionInInitializedState()
		{
			SetIsReconnecting(true);
			CancelSdpOpenWait();

			if (!SpinWait.SpinUntil(
				() =>
				{
					try
					{
						// The service lookup can throw InvalidOperationException; that is treated
						// as not ready yet.
						return this.TunnelServiceExists() || ConnectionState == VPNConnectionState.Disconnected;
					}
					catch (InvalidOperationException)
					{
						return false;
					}
				}, TimeSpan.FromSeconds(30))
			)
			{
				// Timeout
				return true;
			}

			return ConnectionState == VPNConnectionState.Disconnected;
		}

		/// <summary>
		/// One-shot schedule with a period of 0, so each callback must rearm it. Outside Connected
		/// the timer is stopped instead; this also covers Reconnecting, when a rescheduling
		/// callback ends up stopping it.
		/// </summary>
		private void ScheduleKeepAliveCheck(int dueTime = 15000)
		{
			if (ConnectionState != VPNConnectionState.Connected)
			{
				_keepAliveCheckTimer.Change(Timeout.Infinite, Timeout.Infinite);
			}
			else
			{
				_keepAliveCheckTimer.Change(dueTime, 0);
			}
		}

		private void KeepAliveCheckTimerCallback(object state)
		{
			try
			{
				if (ConnectionState == VPNConnectionState.Reconnecting)
				{
					return;
				}

				// Values of 0 or below count as failures: -2 means `wg` could not run and -1 means
				// no number was found. With the 15 s default, five failing ticks take about 75 s
				// before a restart.
				var timeSinceLastHandshake = GetSecondsFromLastHandshake();

				if (timeSinceLastHandshake <= 0)
				{
					Log.Trace($"wg show returned {timeSinceLastHandshake}");
					IncreaseKeepAliveCheckFailures();
					if (IsKeepAliveCheckReachedMaxAttempt())
					{
						Log.Trace("all keep-alive checks failed");
						RestartTunnelService();
					}
					return;
				}

				// A missing tunnel interface is also a failure, even when a handshake number was
				// read.
				if (GetNetworkInterface() is null)
				{
					IncreaseKeepAliveCheckFailures();
					if (IsKeepAliveCheckReachedMaxAttempt())
					{
						Log.Trace("all keep-alive checks failed");
						RestartTunnelService();
					}
					return;
				}

				// Each failure branch above restarts the tunnel once five failures are reached.
				// This test also restarts on a successful check that follows five failures.
				if (IsKeepAliveCheckReachedMaxAttempt())
				{
					Log.Trace("all keep-alive checks failed");
					RestartTunnelService();
					return;
				}

				// Only a check that passes both tests without the counter at 5 clears the failure
				// count.
				ResetKeepAliveCheckFailures();
			}
			finally
			{
				if (!IsKeepAliveCheckDisabled)
				{
					ScheduleKeepAliveCheck();
				}
			}
		}

		/// <summary>
		/// Runs `wg show &lt;tunnel&gt; latest-handshakes` and returns the first run of digits
		/// preceded by whitespace in its output. Only the first match is used, so with several
		/// peers only the first line counts.
		/// </summary>
		private long GetSecondsFromLastHandshake()
		{
			var exe = WireGuardConfig.WgExePath;
			if (!ProcessExtensions.TryExecute(exe, new object[] { "show", GetConfig().TunnelName, "latest-handshakes" }, out var output, null, false, true, null, false))
			{
				return -2;
			}

			var findDigitsRegex = new Regex(@"\s\d+", RegexOptions.Compiled);
			var secondsMatch = findDigitsRegex.Match(output.Output);
			if (secondsMatch.Success)
			{
				return long.Parse(secondsMatch.Value.Trim());
			}

			Log.Warn($"Failed to parse wg show output. {output}");
			return -1;
		}

		/// <summary>
		/// The state becomes Reconnecting first, so timer callbacks that fire meanwhile return
		/// early. The timer is then stopped while the service is stopped and restarted.
		/// </summary>
		private void RestartTunnelService()
		{
			SetConnectionState(VPNConnectionState.Reconnecting, null);

			Log.Debug("Disabling keep-alive checks");
			_keepAliveCheckTimer.Change(Timeout.Infinite, Timeout.Infinite);

			try
			{
				// A null result means the service is not installed, so it cannot be restarted and
				// the connection is torn down.
				var service = GetWireGuardTunnelService(true);
				if (service == null)
				{
					RaiseConnectionError(ConnectionErrorType.WireguardFailure);
					Teardown();
					return;
				}
				if (service.Status != ServiceControllerStatus.Stopped)
				{
					service.Stop();
				}

				Log.Info($"{GetConfig().Name} Reconnect - waiting for {_wireGuardTunnelServiceName} to stop.");

				var didStop = false;
				// Waits in 5 s slices so that a Teardown, which sets the disabled flag, can end
				// the wait between slices.
				while (!didStop)
				{
					if (IsKeepAliveCheckDisabled)
					{
						return;
					}

					didStop = ServiceStatusWaiter.WaitForStatus(service, ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(5));
				}

				// The SDP service must be open again before the service restarts; otherwise the
				// connection is torn down.
				if (!WaitForSdpService())
				{
					Teardown();
					return;
				}

				service.Start();
				Log.Info($"{GetConfig().Name} Reconnect - waiting for {_wireGuardTunnelServiceName} to start.");

				var didStart = false;
				while (!didStart)
				{
					if (IsKeepAliveCheckDisabled)
					{
						return;
					}

					didStart = ServiceStatusWaiter.WaitForStatus(service, ServiceControllerStatus.Running, TimeSpan.FromSeconds(5));
				}

				SetConnectionState(VPNConnectionState.Connected, null);
				SetKeepAliveCheckDisabled(false);
				Log.Info($"{GetConfig().Name} Reconnect succeded.");
			}
			catch (Exception e)
			{
				// Exceptions raised after Teardown has disabled keep-alive are dropped silently.
				if(IsKeepAliveCheckDisabled)
				{
					return;
				}
				Log.Warn(e, $"Unexpected exception while reconnecting to {GetConfig().Name}");
				RaiseConnectionError(ConnectionErrorType.WireguardFailure);
				Teardown();
			}
			finally
			{
				// Runs on every exit path, including the early returns. The counter is always
				// reset, but the timer is rearmed only while checks are enabled.
				ResetKeepAliveCheckFailures();

				if (!IsKeepAliveCheckDisabled)
				{
					ScheduleKeepAliveCheck();
				}
			}
		}

		private bool TunnelServiceExists() => GetWireGuardTunnelService(true) != null;

		/// <summary>
		/// Without the check this always returns a controller, and the caller must dispose it. With
		/// the check, reading Status throws InvalidOperationException when no such service exists,
		/// and that case returns null.
		/// </summary>
		private ServiceController GetWireGuardTunnelService(bool checkForInvalidOperation = false)
		{
			var wireGuardTunnelService = new ServiceController(_wireGuardTunnelServiceName);
			if (checkForInvalidOperation == false)
			{
				return wireGuardTunnelService;
			}

			try
			{
				Console.WriteLine(wireGuardTunnelService.Status);
				return wireGuardTunnelService;
			}
			catch (InvalidOperationException)
			{
				return null;
			}
		}

		private bool IsKeepAliveCheckReachedMaxAttempt() => Interlocked.Read(ref _keepAliveCheckFailures) >= 5;

		private void IncreaseKeepAliveCheckFailures()
		{
			Interlocked.Increment(ref _keepAliveCheckFailures);
		}

		private void ResetKeepAliveCheckFailures()
		{
			Interlocked.Exchange(ref _keepAliveCheckFailures, 0);
		}

		/// <summary>
		/// Connect sequence: wait for SDP, delete a leftover stopped service, install the service
		/// from the config file, set it to demand start, then wait for it to run and for the
		/// adapter to appear. The reconnecting flag is checked between steps so a cancel from
		/// StopWireguardTunnelService ends the attempt.
		/// </summary>
		private void RunWireguardTunnelService(object state)
		{
			if (!WaitForSdpService())
			{
				SetConnectionState(VPNConnectionState.Disconnected, null);
				return;
			}
			if (GetIsReconnecting())
			{
				return;
			}
			try
			{
				var service = GetWireGuardTunnelService(true);
				// The null-conditional makes a missing service skip the delete.
				if (service?.Status == ServiceControllerStatus.Stopped)
				{
					ProcessExtensions.TryExecute(
						"sc.exe",
						new object[] {
							"delete",
							new SecureString(_wireGuardTunnelServiceName)
						},
						out _, null, false, true, null, true);
				}

				if (GetIsReconnecting())
				{
					return;
				}

				ProcessExtensions.TryExecute(
					WireGuardConfig.WireguardExePath,
					new object[] {
						"/installtunnelservice",
						new SecureString(GetConfig().ConfigFilePath)
					},
					out _, null, false, true, null, true);

				if (GetIsReconnecting())
				{
					return;
				}

				using (service = GetWireGuardTunnelService())
				{
					// Pre-decrement with >= 0 gives three tries, with n going 2, 1, 0, spaced 1 s
					// apart.
					var numberOfAttempts = 3;

					while (--numberOfAttempts >= 0)
					{
						ProcessExtensions.TryExecute(
							"sc.exe",
							new object[]
							{
								"config",
								new SecureString(_wireGuardTunnelServiceName),
								"start=",
								"demand"
							},
							out var scConfigDetails, null, false, true, null, true);
						if (scConfigDetails.ExitCode == 0)
						{
							break;
						}
						Thread.Sleep(1000);
					}

					var didStart = false;
					// Each pass waits up to 30 s for Running. A service still in StartPending
					// loops again, and any other status fails the connect.
					while (!GetIsReconnecting() && !didStart)
					{
						didStart = ServiceStatusWaiter.WaitForStatus(service, ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));

						if (didStart)
						{
							// With pre-decrement and > 0 this polls up to 29 times, about 1 s
							// apart, for the tunnel adapter. A service that runs without an
							// adapter counts as not started.
							numberOfAttempts = 30;
							NetworkInterface ni = null;
							while (--numberOfAttempts > 0)
							{
								if (GetIsReconnecting())
								{
									return;
								}
								ni = GetNetworkInterface();
								if (ni != null)
								{
									break;
								}
								Thread.Sleep(1000);
							}

							didStart = ni != null;
						}

						if (GetIsReconnecting())
						{
							return;
						}
						if (didStart)
						{
							// On success the counter is cleared, checks are enabled and the first
							// check is delayed to 30 s. The loop then ends because didStart is
							// true.
							SetConnectionState(VPNConnectionState.Connected, null);
							ResetKeepAliveCheckFailures();
							SetKeepAliveCheckDisabled(false);
							ScheduleKeepAliveCheck(30000);
						}
						else if (service.Status == ServiceControllerStatus.StartPending)
						{
							Log.Info($"{_wireGuardTunnelServiceName} is still starting...");
						}
						else
						{
							Log.Error($"{_wireGuardTunnelServiceName} failed to start within the alloted time. Status: {service.Status}");
							RaiseConnectionError(ConnectionErrorType.WireguardFailure);
							// Failed is followed by Disconnected so listeners see both
							// transitions.
							SetConnectionState(VPNConnectionState.Failed, null);
							SetConnectionState(VPNConnectionState.Disconnected, null);
							break;
						}
					}
				}
			}
			catch (Exception e)
			{
				// Exceptions caused by a cancelled attempt end the thread without raising an
				// error.
				if (GetIsReconnecting())
				{
					return;
				}

				Log.Error(e, $"Unexpected exception while connecting to {GetConfig().Name}");
				RaiseConnectionError(ConnectionErrorType.WireguardFailure);
				SetConnectionState(VPNConnectionState.Failed, null);
				SetConnectionState(VPNConnectionState.Disconnected, null);
			}
		}

		/// <summary>
		/// Disconnect sequence, run on a pool thread from Teardown.
		/// </summary>
		private void StopWireguardTunnelService(object state)
		{
			try
			{
				var state1 = ConnectionState;
				Log.Trace($"State in the beginning of Disconnect: {state1}");

				if (state1 == VPNConnectionState.Removing || state1 == VPNConnectionState.Disconnected)
				{
					return;
				}

				// A connect still in progress is cancelled first. If the tunnel service appeared
				// meanwhile, the method goes on below to uninstall it.
				if (state1 == VPNConnectionState.Initialized)
				{
					SetConnectionState(VPNConnectionState.Removing, null);
					var cancelled = CancelConnectionInInitializedState();
					Log.Trace($"CancelConnectionInInitializedState returned {cancelled}");

					if (cancelled)
					{
						SetConnectionState(VPNConnectionState.Disconnected, null);
						return;
					}
				}
				else if (GetTunnelAdapterState() != OperationalStatus.Up)
				{
					// In any other state, an adapter that is not Up is taken to mean there is
					// nothing to uninstall.
					Log.Info($"WG network interface is down. Initiating state transition {state1} -> {VPNConnectionState.Removing} -> {VPNConnectionState.Disconnected}");
					SetConnectionState(VPNConnectionState.Removing, null);
					SetConnectionState(VPNConnectionState.Disconnected, null);
					return;
				}


				using var service = GetWireGuardTunnelService();
				SetConnectionState(VPNConnectionState.Removing, null);
				// A service that is not Stopped is given up to 120 s to reach Running before
				// uninstall; if it does not, the state becomes Failed.
				if (service.Status != ServiceControllerStatus.Stopped
					&& !ServiceStatusWaiter.WaitForStatus(service, ServiceControllerStatus.Running, TimeSpan.FromSeconds(120)))
				{
					Log.Error($"WireguardTunnelService was not Running during the disconnect. Status: {service.Status}");
					SetConnectionState(VPNConnectionState.Failed, null);
					return;
				}

				ProcessExtensions.TryExecute(
					WireGuardConfig.WireguardExePath,
					new object[]
					{
						"/uninstalltunnelservice",
						new SecureString(GetConfig().TunnelName)
					},
					out var wgUninstallProcess, null, false, false, null, true);

				try
				{
					// The uninstall process is found by id and given 20 s to exit before it is
					// killed. A lookup failure, for example when the process has already exited,
					// is only logged.
					var process = System.Diagnostics.Process.GetProcessById(wgUninstallProcess.ProcessId);
					process.EnableRaisingEvents = true;
					process.Exited += delegate { Log.Info($"Uninstall tunnel service command completed, exit code: {process.ExitCode}, {wgUninstallProcess}"); };

					if (!process.WaitForExit(20000)) // ms
					{
						Log.Warn("Timeout exceeded for uninstalling tunnel service, terminating...");
						process.Kill();
					}
				}
				catch (Exception e)
				{
					Log.Error(e, "Error during uninstalling tunnel service call");
				}

				bool stopped;
				try
				{
					// Once the service is uninstalled, its controller can throw
					// InvalidOperationException. In that case the outcome is judged by the adapter
					// state alone.
					stopped = ServiceStatusWaiter.WaitForStatus(service, ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(120));
				}
				catch (InvalidOperationException e)
				{
					var adapterState = GetTunnelAdapterState();
					if (adapterState != OperationalStatus.Down)
					{
						Log.Error(e, $"Failed to stop {_wireGuardTunnelServiceName}. WG NetworkInterface status: {adapterState}");
						SetConnectionState(VPNConnectionState.Failed, null);
						return;
					}
					SetConnectionState(VPNConnectionState.Disconnected, null);
					return;
				}

				// A timeout is not a failure when the adapter is already Down.
				if (!stopped && GetTunnelAdapterState() != OperationalStatus.Down)
				{
					Log.Error($"{_wireGuardTunnelServiceName} failed to stop within the alloted time.");
					SetConnectionState(VPNConnectionState.Failed, null);
					return;
				}
				SetConnectionState(VPNConnectionState.Disconnected, null);
			}
			catch (Exception e)
			{
				// An InvalidOperationException wrapping a Win32Exception, seen while the adapter
				// is Down, is treated as a clean disconnect.
				if (e is InvalidOperationException && e.InnerException is System.ComponentModel.Win32Exception && GetTunnelAdapterState() == OperationalStatus.Down)
				{
					SetConnectionState(VPNConnectionState.Disconnected, null);
					return;
				}

				Log.Error(e, $"Unexpected exception while disconnecting from {GetConfig().Name}");
				SetConnectionState(VPNConnectionState.Failed, null);
				SetConnectionState(VPNConnectionState.Disconnected, null);
			}
		}
	}
}
