using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.StateMachine;
using DorlaTor.Core.Vpn;
using DorlaTor.Core.WebApiInterface;
using SettingsStorage;
using VpnConnectionControl;
using ApplyResult = global::GatewayDial.ApplyResult;
using ConnectionUpdateResult = global::ConnectionResults.ApplyResult;
using IVpnConnection = global::VpnControl.IVpnConnection;
using ISessionListener = global::SessionEvents.ISessionListener;
using StateChangedEventArgs = DorlaTor.Core.StateMachine.StateMachineBase2<DorlaTor.Core.Vpn.VPNConnectionState, DorlaTor.Core.Vpn.VpnConnectionTrigger>.StateChangedEventArgs;

namespace VpnService
{
    /// <summary>
    /// The agent's VPN service: the IPC handler of IVpnSvc and the host of the VPN connection state
    /// machine. Requests (from the UI, the CLI, the pre-logon tunnel, the login and the service
    /// host) become triggers of <see cref="VpnConnectionStateMachine"/>; the machine calls back
    /// here (<see cref="VpnServices.IVpnService"/>) to connect and disconnect the connection of
    /// the current protocol (WireGuard through the VpnHost service, or OpenVPN). The connections
    /// report their errors, restorations and handshakes here as their status sink. State changes
    /// go to the UI and to the registered in-process callbacks.
    /// </summary>
    public class VpnServiceHost : IVpnServiceHost, global::VpnServices.IVpnService, ISessionListener
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Time one connect attempt may take, in milliseconds; the state machine multiplies it by
        /// the attempt number.
        /// </summary>
        private const int ConnectionTimeoutMs = 30000;

        private readonly VpnConnectionStateMachine stateMachine;
        private readonly IReadOnlyList<IVpnConnection> connections;
        private readonly IVpnSvcCallback uiCallback;
        private readonly global::ProfileSync.UserProfileManager profileManager;
        private readonly SdpChannel sdpChannel;
        private readonly List<IVpnSvcCallback> callbacks = new List<IVpnSvcCallback>();
        private readonly object networksLock = new object();

        private VpnNetworks vpnNetworks;

        /// <summary>
        /// Networks the SDP removed while the tunnel used them; they stay known to the connections
        /// until the tunnel is down.
        /// </summary>
        private readonly HashSet<string> deferredRemovals = new HashSet<string>();

        /// <summary>
        /// The connection of the last connect attempt; disconnects and restricted-network probes go
        /// to it, even after the protocol was changed.
        /// </summary>
        private IVpnConnection activeConnection;

        private ApplyResult gatewayDialStatus = ApplyResult.Disconnected;

        public event EventHandler ForcedUpgradeRequested;

        public event EventHandler<StateChangedEventArgs> StateChanged
        {
            add => stateMachine.StateChanged += value;
            remove => stateMachine.StateChanged -= value;
        }

        public VpnServiceHost(VpnConnectionStateMachine stateMachine,
            IEnumerable<IVpnConnection> connections,
            IVpnSvcCallback uiCallback,
            global::ProfileSync.UserProfileManager profileManager,
            SdpChannel sdpChannel,
            global::TrustedWiredNetworks.TrustedWiredNetworkService trustedWiredNetworkService = null,
            global::WifiIpcService.WifiSvcHandler wifiSvcHandler = null)
        {
            this.stateMachine = stateMachine;
            this.connections = connections.ToList();
            this.uiCallback = uiCallback;
            this.profileManager = profileManager;
            this.sdpChannel = sdpChannel;

            stateMachine.SetVpnService(this);
            stateMachine.StateChanged += OnConnectionStateChanged;
            foreach (var connection in this.connections)
            {
                connection.SetStatusSink(this);
            }

            // "Status" listeners hear the trusted network being joined, "system" listeners it
            // being left.
            trustedWiredNetworkService?.AddStatusListener(OnTrustedNetworkConnected);
            trustedWiredNetworkService?.AddSystemListener(OnTrustedNetworkDisconnected);
            if (wifiSvcHandler != null)
            {
                wifiSvcHandler.OnConnectRequired += OnWifiConnectRequired;
            }
        }

        #region State

        public VPNConnectionState CurrentConnectionState => stateMachine.CurrentState;

        public ProtocolType CurrentProtocol => stateMachine.GetCurrentProtocol();

        public ApplyResult GatewayDialStatus => gatewayDialStatus;

        public bool IsConnectBlockedByForcedUpgrade => stateMachine.IsForceUpdatePending();

        public bool IsResumingAfterSleep { get; set; }

        public Task<VPNConnectionState> WhenInState(VPNConnectionState state)
        {
            var completion = new TaskCompletionSource<VPNConnectionState>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler<StateChangedEventArgs> handler = null;
            handler = (sender, args) =>
            {
                if (args.NewState == state)
                {
                    stateMachine.StateChanged -= handler;
                    completion.TrySetResult(state);
                }
            };
            // Subscribed before the state is read, so a change in between is not missed.
            stateMachine.StateChanged += handler;
            if (stateMachine.CurrentState == state)
            {
                stateMachine.StateChanged -= handler;
                completion.TrySetResult(state);
            }
            return completion.Task;
        }

        private void OnConnectionStateChanged(object sender, StateChangedEventArgs args)
        {
            Log.Info($"VPN connection state: {args.PreviousState} -> {args.NewState}");
            if (args.NewState == VPNConnectionState.Connected)
            {
                gatewayDialStatus = ApplyResult.Connected;
            }
            else if (args.NewState == VPNConnectionState.Disconnected)
            {
                gatewayDialStatus = ApplyResult.Disconnected;
                RemoveDeferredNetworks();
            }

            _ = PushStateToClient();
        }

        public Task PushStateToClient()
        {
            var info = BuildConnectionInfo();
            NotifyCallbacks(callback => callback.OnConnectionStateChanged(info));
            return Task.CompletedTask;
        }

        public Task<VpnConnectionInfo> GetCurrentConnectionInfo()
        {
            return Task.FromResult(BuildConnectionInfo());
        }

        private VpnConnectionInfo BuildConnectionInfo()
        {
            var networkId = stateMachine.GetCurrentNetwork().newNetwork;
            var info = activeConnection?.FindConnectionInfo(networkId)
                ?? new VpnConnectionInfo(networkId, CurrentConnectionState, null);
            return info with { IsTrustedNetwork = stateMachine.IsTrustedWiredNetwork() };
        }

        public void RegisterCallback(IVpnSvcCallback callback)
        {
            lock (callbacks)
            {
                callbacks.Add(callback);
            }
        }

        public void UnregisterCallback(IVpnSvcCallback callback)
        {
            lock (callbacks)
            {
                callbacks.Remove(callback);
            }
        }

        /// <summary>
        /// The UI proxy first, then the in-process callbacks; a failing callback is logged and the
        /// others still run.
        /// </summary>
        private void NotifyCallbacks(Action<IVpnSvcCallback> notify)
        {
            IVpnSvcCallback[] targets;
            lock (callbacks)
            {
                targets = callbacks.Prepend(uiCallback).Where(c => c != null).ToArray();
            }

            foreach (var target in targets)
            {
                try
                {
                    notify(target);
                }
                catch (Exception e)
                {
                    Log.Warn(e, $"VPN callback {target.GetType().Name} failed");
                }
            }
        }

        #endregion

        #region Networks

        public Task<VpnNetworks> GetVpnNetworksList()
        {
            return Task.FromResult(vpnNetworks);
        }

        /// <summary>
        /// The network in use if it is still offered, then the last one used, then the automatic
        /// public network, then the first one; (null, false) while no network is known.
        /// </summary>
        public Task<(string, bool)> GetBestNetworkId()
        {
            var networks = vpnNetworks;
            if (networks == null || networks.Networks.IsDefaultOrEmpty)
            {
                return Task.FromResult<(string, bool)>((null, false));
            }

            var current = stateMachine.GetCurrentNetwork();
            if (IsOffered(networks, current.newNetwork))
            {
                return Task.FromResult<(string, bool)>((current.newNetwork, current.acceptTrustedNetwork));
            }

            var lastUsed = profileManager?.GetCurrentUserProfile()?.LastUsedNetworkId;
            if (IsOffered(networks, lastUsed))
            {
                return Task.FromResult<(string, bool)>((lastUsed, lastUsed == networks.AutomaticPublicNetworkId));
            }

            if (IsOffered(networks, networks.AutomaticPublicNetworkId))
            {
                return Task.FromResult<(string, bool)>((networks.AutomaticPublicNetworkId, true));
            }

            return Task.FromResult<(string, bool)>((networks.Networks[0].Id, false));
        }

        private static bool IsOffered(VpnNetworks networks, string networkId)
        {
            return !string.IsNullOrEmpty(networkId) && networks.Networks.Any(location => location.Id == networkId);
        }

        public async Task SelectNetwork((string, bool) network)
        {
            var (networkId, isAuto) = network;
            Log.Info($"Network selected: {networkId} (auto: {isAuto})");
            var profile = profileManager?.GetCurrentUserProfile();
            if (profile != null && !string.IsNullOrEmpty(networkId) && profile.LastUsedNetworkId != networkId)
            {
                profile.LastUsedNetworkId = networkId;
                profileManager.SaveSettings2();
            }

            await stateMachine.TriggerStateChange(VpnConnectionTrigger.NetworkChanged, (networkId, isAuto));
        }

        public (string, string, bool, ProtocolType) GetLastUsedNetworkIdAndName()
        {
            var (networkId, isAuto) = stateMachine.GetCurrentNetwork();
            if (string.IsNullOrEmpty(networkId))
            {
                networkId = profileManager?.GetCurrentUserProfile()?.LastUsedNetworkId;
                isAuto = networkId != null && networkId == vpnNetworks?.AutomaticPublicNetworkId;
            }

            return (networkId, FindLocation(networkId)?.Name, isAuto, stateMachine.GetCurrentProtocol());
        }

        private Location FindLocation(string networkId)
        {
            var networks = vpnNetworks;
            if (networkId == null || networks == null || networks.Networks.IsDefaultOrEmpty)
            {
                return null;
            }

            return networks.Networks.FirstOrDefault(location => location.Id == networkId);
        }

        /// <summary>
        /// Takes the networks the SDP sent: every connection learns each network's configuration,
        /// a change to the network in use reconnects or refreshes its split tunnel, networks no
        /// longer offered are dropped (the one in use only once the tunnel is down) and the UI gets
        /// the difference. With no network chosen yet, the best one is selected.
        /// </summary>
        public void UpdateVpnNetworks(VpnNetworks networks)
        {
            VpnNetworks previous;
            lock (networksLock)
            {
                previous = vpnNetworks;
                vpnNetworks = networks;
            }

            var offered = networks?.Networks.IsDefault == false ? networks.Networks : ImmutableArray<Location>.Empty;
            var previousOffered = previous?.Networks.IsDefault == false ? previous.Networks : ImmutableArray<Location>.Empty;
            var currentNetworkId = stateMachine.GetCurrentNetwork().newNetwork;
            Log.Info($"VPN networks updated: {offered.Length} network(s)");

            var reconnect = false;
            foreach (var location in offered)
            {
                foreach (var connection in connections)
                {
                    ConnectionUpdateResult result;
                    try
                    {
                        result = connection.ResolveGateway(location);
                    }
                    catch (Exception e)
                    {
                        Log.Warn(e, $"{connection.GetProtocolType()} connection did not take network {location.Id}");
                        continue;
                    }

                    // Only the tunnel that carries the network in use is touched.
                    if (connection != activeConnection || location.Id != currentNetworkId)
                    {
                        continue;
                    }

                    if (result == ConnectionUpdateResult.CurrentConnectionUpdateResult_ReconnectNeeded)
                    {
                        reconnect = true;
                    }
                    else if (result == ConnectionUpdateResult.CurrentConnectionUpdateResult_RefreshSplitTunnelingHostsIpMap)
                    {
                        _ = connection.CheckPermissionAsync(location.Id);
                    }
                }
            }

            var removed = previousOffered.Where(old => !offered.Any(location => location.Id == old.Id)).ToList();
            foreach (var location in removed)
            {
                var inUse = location.Id == currentNetworkId
                    && CurrentConnectionState != VPNConnectionState.Disconnected;
                if (inUse)
                {
                    lock (deferredRemovals)
                    {
                        deferredRemovals.Add(location.Id);
                    }
                    NotifyCallbacks(callback => callback.OnDeferredVpnNetworkRemoval(new OnDeferredVpnNetworkRemovalArgs
                    {
                        networkId = location.Id,
                        networkName = location.Name,
                    }));
                    continue;
                }

                ForgetNetwork(location.Id);
            }

            var changes = new OnVpnNetworksChangedArgs
            {
                locationsToAdd = offered.Where(location => !previousOffered.Any(old => old.Id == location.Id)).ToList(),
                locationIdsToDelete = removed.Select(location => location.Id).ToHashSet(),
                updatedOrUnchanged = offered.Where(location => previousOffered.Any(old => old.Id == location.Id)).ToDictionary(location => location.Id),
            };
            NotifyCallbacks(callback => callback.OnVpnNetworksChanged(changes));

            if (reconnect)
            {
                _ = Reconnect("Network configuration changed");
            }

            if (string.IsNullOrEmpty(currentNetworkId) && !offered.IsEmpty)
            {
                _ = SelectBestNetwork();
            }
        }

        private async Task SelectBestNetwork()
        {
            await SelectNetwork(await GetBestNetworkId());
        }

        private void ForgetNetwork(string networkId)
        {
            foreach (var connection in connections)
            {
                connection.ValidateHostAsync(networkId);
            }
        }

        private void RemoveDeferredNetworks()
        {
            string[] pending;
            lock (deferredRemovals)
            {
                pending = deferredRemovals.ToArray();
                deferredRemovals.Clear();
            }

            foreach (var networkId in pending)
            {
                Log.Info($"Removing network {networkId} now that the tunnel is down");
                ForgetNetwork(networkId);
            }
        }

        public void UpdateCustomDnsSuffixesRegional(string[] suffixes)
        {
            var networks = vpnNetworks;
            if (networks == null || networks.Networks.IsDefaultOrEmpty)
            {
                return;
            }

            // The connections hold these same configuration objects, so the suffixes apply at the
            // next connect.
            foreach (var location in networks.Networks)
            {
                foreach (VPNConfigBase config in new VPNConfigBase[] { location.WireGuardConfig, location.OpenVPNConfig })
                {
                    if (config != null)
                    {
                        config.CustomDnsSuffixesRegional = suffixes;
                    }
                }
            }
        }

        /// <summary>
        /// No current class calls this. The connections take port and transport from the SDP
        /// service connection, so the values are only logged and the configuration they would
        /// apply to, the current network's for the current protocol, is returned.
        /// </summary>
        public VPNConfigBase UpdateRestrictedNetworkParams(int value, string name)
        {
            var location = FindLocation(stateMachine.GetCurrentNetwork().newNetwork);
            Log.Info($"Restricted network parameters: {name}={value}");
            if (location == null)
            {
                return null;
            }

            return stateMachine.GetCurrentProtocol() == ProtocolType.OpenVPN
                ? location.OpenVPNConfig
                : location.WireGuardConfig;
        }

        #endregion

        #region Requests

        public Task SelectProtocol(ProtocolType protocol)
        {
            return stateMachine.TriggerStateChange(VpnConnectionTrigger.ProtocolChanged, protocol);
        }

        public async Task ConnectVpnByUser()
        {
            await stateMachine.TriggerStateChange(VpnConnectionTrigger.Connect, true);
            LogIfNotConnecting("Connect");
        }

        public async Task ConnectVpnToLatestNetwork()
        {
            var (networkId, _, isAuto, _) = GetLastUsedNetworkIdAndName();
            if (FindLocation(networkId) == null)
            {
                (networkId, isAuto) = await GetBestNetworkId();
            }

            await SelectNetwork((networkId, isAuto));
            await stateMachine.TriggerStateChange(VpnConnectionTrigger.Connect, false);
            LogIfNotConnecting("Connect to latest network");
        }

        private void LogIfNotConnecting(string request)
        {
            if (CurrentConnectionState == VPNConnectionState.Disconnected)
            {
                Log.Info($"{request} request left the VPN disconnected: {stateMachine.GetCannotConnectReason()}");
            }
        }

        public Task DisconnectVpn(DisconnectVpnArgs args)
        {
            return stateMachine.TriggerStateChange(VpnConnectionTrigger.Disconnect, (args.disconnectReason, args.userTriggered));
        }

        public Task DisConnectAll(DisconnectVpnArgs args)
        {
            return DisconnectVpn(args);
        }

        /// <summary>
        /// Takes the tunnel down whatever always-on says (service stop, sign-out, a failed security
        /// check, a lost client) and completes once the machine is disconnected, or after one
        /// connect attempt's time if it does not get there.
        /// </summary>
        public async Task Terminate(string reason)
        {
            Log.Info($"Terminating the VPN connection: {reason}");
            await stateMachine.TriggerStateChange(VpnConnectionTrigger.AlwaysOnChanged, false);
            await stateMachine.TriggerStateChange(VpnConnectionTrigger.Disconnect, (reason, false));
            var disconnected = WhenInState(VPNConnectionState.Disconnected);
            if (await Task.WhenAny(disconnected, Task.Delay(ConnectionTimeoutMs)) != disconnected)
            {
                Log.Warn($"VPN still {CurrentConnectionState} after terminating: {reason}");
            }
        }

        public Task Reconnect(string reason)
        {
            return stateMachine.TriggerStateChange(VpnConnectionTrigger.Reconnect, reason);
        }

        public Task ChangeAlwaysOn(bool enabled)
        {
            return stateMachine.TriggerStateChange(VpnConnectionTrigger.AlwaysOnChanged, enabled);
        }

        public async Task ForceUpgrade()
        {
            await stateMachine.TriggerStateChange(VpnConnectionTrigger.ForceUpdateChanged, true);
            ForcedUpgradeRequested?.Invoke(this, EventArgs.Empty);
        }

        public Task SetPreLoginMode(bool enabled)
        {
            return stateMachine.TriggerStateChange(VpnConnectionTrigger.UserPreLoginStarting, enabled);
        }

        public Task Sleep(bool sleeping)
        {
            return stateMachine.TriggerStateChange(VpnConnectionTrigger.SleepModeChanged, sleeping);
        }

        /// <summary>
        /// The service or the user session starts: the tunnel comes up if <paramref name="silent"/>
        /// (connect on launch) is set or always-on asks for it.
        /// </summary>
        public Task Launch(bool silent)
        {
            return stateMachine.TriggerStateChange(VpnConnectionTrigger.LoggedIn, silent);
        }

        public void OnTrustedNetworkConnected(object sender, object e)
        {
            _ = stateMachine.TriggerStateChange(VpnConnectionTrigger.TrustedWiredNetworkChanged, true);
        }

        public void OnTrustedNetworkDisconnected(object sender, EventArgs e)
        {
            _ = stateMachine.TriggerStateChange(VpnConnectionTrigger.TrustedWiredNetworkChanged, false);
        }

        /// <summary>
        /// Auto Wi-Fi security found an unsafe access point and asks for the tunnel.
        /// </summary>
        public void OnWifiConnectRequired(object sender, EventArgs e)
        {
            _ = stateMachine.TriggerStateChange(VpnConnectionTrigger.TrustedWirelessNetworkChanged, true);
        }

        /// <summary>
        /// Protocol, gateway address, server port and network of the last connect attempt, as the
        /// gateway-dial telemetry reads them.
        /// </summary>
        public (string, string, string, string) GetGatewayInfo()
        {
            var connection = activeConnection;
            if (connection == null)
            {
                return (null, null, null, null);
            }

            return (connection.GetProtocolType().ToString(), connection.GetAccountName(), connection.GetPort().ToString(), stateMachine.GetCurrentNetwork().newNetwork);
        }

        #endregion

        #region Status sink (state machine and connections)

        public int GetConnectionTimeout()
        {
            return ConnectionTimeoutMs;
        }

        public async Task<ConnectionErrorType> OnConnectVpn(bool? forceProtocolIgnoringAvailability)
        {
            var networkId = stateMachine.GetCurrentNetwork().newNetwork;
            var protocol = stateMachine.GetCurrentProtocol();
            var connection = connections.FirstOrDefault(c => c.GetProtocolType() == protocol);
            if (connection == null)
            {
                Log.Error($"No {protocol} connection to connect network {networkId} with");
                return ConnectionErrorType.ConnectionFailed;
            }

            activeConnection = connection;
            gatewayDialStatus = ApplyResult.Disconnected;
            Log.Info($"Connecting network {networkId} over {protocol}");
            try
            {
                var error = await connection.ConnectAndGetError(networkId, forceProtocolIgnoringAvailability);
                if (error != ConnectionErrorType.None)
                {
                    NotifyCallbacks(callback => callback.OnConnectionError(error));
                }
                return error;
            }
            catch (Exception)
            {
                NotifyCallbacks(callback => callback.OnConnectionError(ConnectionErrorType.ConnectionFailed));
                throw;
            }
        }

        public async Task OnDisconnectVpn(DisconnectVpnArgs e)
        {
            var connection = activeConnection;
            if (connection == null)
            {
                return;
            }

            await connection.DisconnectVpn(e);
            gatewayDialStatus = ApplyResult.Disconnected;
        }

        public void OnConnectionError(ConnectionErrorType connErrorType)
        {
            Log.Warn($"VPN connection error: {connErrorType}");
            NotifyCallbacks(callback => callback.OnConnectionError(connErrorType));
            // While connecting, the connect flow reports its own result; here only an established
            // tunnel that dropped sends the machine reconnecting.
            if (CurrentConnectionState is VPNConnectionState.Connected or VPNConnectionState.Interrupted)
            {
                _ = stateMachine.TriggerStateChange(VpnConnectionTrigger.ConnectingFailed, connErrorType);
            }
        }

        public void OnProtocolLevelReconnect()
        {
            _ = stateMachine.TriggerStateChange(VpnConnectionTrigger.ConnectionInterrupted);
        }

        public void OnConnectionRestored()
        {
            _ = stateMachine.TriggerStateChange(VpnConnectionTrigger.ConnectionRestored);
        }

        /// <summary>
        /// WireGuard never got a handshake: counted as a failed WireGuard attempt, so the next
        /// disconnect probes for a restricted network and may fall back to OpenVPN.
        /// </summary>
        public Task FallbackToRestricted()
        {
            return stateMachine.TriggerStateChange(VpnConnectionTrigger.WireGuardConnectionFailed);
        }

        /// <summary>
        /// Falling back did not help either, so reconnecting stops.
        /// </summary>
        public void OnRestrictedNetworkRetriesExhausted()
        {
            Log.Warn("Restricted network retries exhausted");
            _ = stateMachine.TriggerStateChange(VpnConnectionTrigger.Disconnect, ("Restricted network retries exhausted", false));
        }

        public void OnGatewayDialStarting()
        {
            gatewayDialStatus = ApplyResult.Connecting;
        }

        public void OnHandshakeReceived()
        {
            gatewayDialStatus = ApplyResult.Connected;
        }

        public bool IsRestrictedConnection()
        {
            var connection = activeConnection ?? connections.FirstOrDefault(c => c.GetProtocolType() == stateMachine.GetCurrentProtocol());
            return connection?.IsRestrictedConnection() ?? false;
        }

        /// <summary>
        /// The SDP blocked the device: the channel is closed and opened again; the connect flow then
        /// waits until it can send.
        /// </summary>
        public void ReconnectSdp()
        {
            Log.Info("Reconnecting the SDP channel");
            sdpChannel.TriggerClose();
            sdpChannel.TriggerOpen();
        }

        public Task<bool> WhenOpenedAndCanSend(CancellationToken cancellationToken = default(CancellationToken))
        {
            return sdpChannel.WhenOpenedAndCanSend(cancellationToken);
        }

        #endregion

        #region Session

        Task ISessionListener.OnSessionStarting(SettingsStore session)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// The signed-in user's protocol becomes the machine's.
        /// </summary>
        async Task ISessionListener.OnSessionStarted(SettingsStore session)
        {
            var profile = profileManager?.GetCurrentUserProfile();
            if (profile != null)
            {
                await SelectProtocol(profile.ProtocolType);
            }
        }

        /// <summary>
        /// The networks belonged to the session: they are forgotten and none stays selected.
        /// </summary>
        void ISessionListener.OnSessionEnded(SettingsStore session)
        {
            VpnNetworks previous;
            lock (networksLock)
            {
                previous = vpnNetworks;
                vpnNetworks = null;
            }

            if (previous != null && !previous.Networks.IsDefault)
            {
                foreach (var location in previous.Networks)
                {
                    ForgetNetwork(location.Id);
                }
            }

            _ = stateMachine.TriggerStateChange(VpnConnectionTrigger.NetworkChanged, ((string)null, false));
        }

        #endregion

        /// <summary>
        /// The VPN connections the service drives, one per protocol; registered as the
        /// IEnumerable&lt;IVpnConnection&gt; every consumer of the connection list gets.
        /// </summary>
        public class ServiceSequence : IEnumerable<IVpnConnection>
        {
            private readonly IVpnConnection[] connections;

            public ServiceSequence(global::WireGuardTunnel.WireGuardConnection wireGuardConnection, global::OpenVpnConnector.OpenVpnClient openVpnClient)
            {
                connections = new IVpnConnection[] { wireGuardConnection, openVpnClient };
            }

            public IEnumerator<IVpnConnection> GetEnumerator()
            {
                return ((IEnumerable<IVpnConnection>)connections).GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }
    }
}
