/*
 * Drives a VPN connection through the Disconnected, Connecting, Connected, Reconnecting,
 * Interrupted and Disconnecting states on top of StateMachineBase2. OnTriggerFired first copies
 * each trigger's parameter into private flags (always-on, trusted networks, sleep, force update,
 * protocol, current network) and decides whether the trigger counts as a change. The transition
 * table built in the constructor pairs many transitions with bool checks that read those flags
 * through CanConnect and its variants. OnStateChanged then does the work of the entered state
 * (connect, reconnect, disconnect or event reporting) and returns a TriggerInstance describing the
 * outcome. Connection attempts share a cancellation token source, an attempt counter and a lock
 * with OnStateChangeHandlerCancelled, and WireGuard failures are counted until a
 * restricted-network probe switches the protocol to an OpenVPN fallback.
 */
#nullable disable

#pragma warning disable CA1050, CA1822, CA1825, CA1852, CA2211
#pragma warning disable SYSLIB1045, SYSLIB1054, SYSLIB1055, SYSLIB1056, SYSLIB1073


using System;
using System.Threading;
using System.Threading.Tasks;
using Feature.Toggles;
using EventReporting;
using NLog;
using LanMonitoring;
using PreLoginStorage;
using DorlaTor.Core.EventReporters;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Model.Wifi;
using DorlaTor.Core.Vpn;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.StateMachine;
using ErrorExtractor = DorlaTor.Core.EventReporters.ErrorExtractor;
using DorlaTor.Core.Sdp.Services;
using IVpnService = global::VpnServices.IVpnService;

namespace VpnConnectionControl;

    public class VpnConnectionStateMachine : StateMachineBase2<VPNConnectionState,VpnConnectionTrigger>
    {
        /// <summary>
        /// Number of WireGuardConnectionFailed triggers that must be counted before
        /// ProbeRestrictedNetwork asks the VPN service about the network. With 3, the first probe
        /// can happen only on a disconnect that follows the third counted failure.
        /// </summary>
        private const int WgFailureThresholdForProbe = 3;

        public NLog.Logger logger;
        private bool m_alwaysOn;
        private bool m_wasInTrustedWiredNetwork;
        private bool m_inTrustedWiredNetwork;
        /// <summary>
        /// Incremented just before each connect attempt and used as the timeout multiplier in
        /// GetAttemptTimeout, so every retry waits longer than the one before. Reset to 0 on
        /// entering Connected or Disconnected.
        /// </summary>
        public int connectAttemptCount;
        /// <summary>
        /// Counts WireGuardConnectionFailed triggers. It is cleared on entering Disconnecting and
        /// on Reconnect or ReconnectAttempted triggers, and it is compared with
        /// WgFailureThresholdForProbe.
        /// </summary>
        public int wireGuardFailureCount;
        /// <summary>
        /// Back-off in minutes used only while the last error is TemporarilyBlockedDevice. It
        /// doubles after each wait up to 32 and is set back to 1 by ResetConnectionAttempts.
        /// </summary>
        public int reconnectDelayMinutes;
        public IVpnService vpnService;
        private bool m_inTrustedWirelessNetwork;
        /// <summary>
        /// Snapshot of the network as of the last completed disconnect, or as of a NetworkChanged
        /// received while Disconnected. Comparing it with m_currentNetwork shows whether the
        /// network moved since then.
        /// </summary>
        private (string newNetwork, bool acceptTrustedNetwork) m_previousNetwork;
        private (string newNetwork, bool acceptTrustedNetwork) m_currentNetwork;
        private bool m_isUserLoggedIn;
        private bool m_forceUpdate;
        /// <summary>
        /// While true, a pending force update does not block CanConnect or the force-update checks.
        /// </summary>
        private bool m_PreLoginInProgress;
        private bool m_isInSleepMode;
        /// <summary>
        /// Captured only when sleep starts, as true unless the state was Disconnected or
        /// Disconnecting. The wake-up checks use it to decide whether to bring the connection back.
        /// </summary>
        private bool m_wasConnectedBeforeSleep;
        /// <summary>
        /// Set by ReconnectAttempted when the state is not Disconnected, and read through
        /// IsReconnectPending. While set, CanConnect returns false. Only a user Connect or a
        /// LoggedIn trigger clears it.
        /// </summary>
        private bool m_SleepRecoveryFailedAllRetries;
        /// <summary>
        /// Reason code from the last CanConnect-style check. It starts as an empty string and
        /// becomes null when the check passes or fails for protocol, sleep or a pending reconnect.
        /// </summary>
        private string m_cannotConnectReason;
        /// <summary>
        /// Incremented atomically for every trigger OnTriggerFired accepts. GetTriggerCount exposes
        /// it as a running count.
        /// </summary>
        private int m_connectionId;
        private bool m_isUserTriggered;
        /// <summary>
        /// Protocol actually used for connecting. After each disconnect it is reassigned from the
        /// fallback, if set, or else the primary protocol.
        /// </summary>
        private ProtocolType m_protocol;
        /// <summary>
        /// Primary protocol as last set by ProtocolChanged. It only becomes the current protocol
        /// immediately when that trigger arrives in Disconnected; otherwise it takes effect after
        /// the next disconnect.
        /// </summary>
        private ProtocolType m_newProtocol;
        private string m_lastDisconnectedReason;
        private bool m_isUserTriggeredDisconnect;
        private ConnectionErrorType? m_connectionError;
        /// <summary>
        /// Handler lists are swapped with compare-and-exchange loops, so adding and removing needs
        /// no lock.
        /// </summary>
        private EventHandler m_ConnectedStateTriggered;
        private EventHandler m_DisconnectedStateTriggered;
        /// <summary>
        /// Guards m_isConnecting and m_clearConnectingStateHandlerCalledFirst so a reconnect
        /// attempt and its cancellation agree on which one runs first.
        /// </summary>
        private object m_connectingCancellationLock;
        private bool m_clearConnectingStateHandlerCalledFirst;
        private bool m_isConnecting;
        /// <summary>
        /// Set when the network changes while Connected. The next entry into Connected or
        /// Disconnected reports the matching end or failed event once and clears it.
        /// </summary>
        private bool m_reportEventNetworkChange;
        private EventReporterBase _mlvpnService;
        /// <summary>
        /// Recreated at the start of each connect or reconnect flow. It feeds both the SDP wait and
        /// the attempt timeout, and it is disposed once the attempt is settled.
        /// </summary>
        private CancellationTokenSource m_cancellationTokenSource;
        private readonly IFeatureToggle m_ipv6ComponentBlocker;
        private readonly InMemoryPreLoginStateStore m_preLoginStateStore;
        private readonly IWifiScannerSvc _WifiScannerService;
        private readonly LanConnectivityMonitor _NetShell;
        private IDpcEventReporter m_protocolConnector;
        /// <summary>
        /// OpenVPN after a probe finds a restricted network, otherwise null. It is cleared on
        /// Disconnecting entry and on Reconnect or ReconnectAttempted triggers.
        /// </summary>
        private ProtocolType? m_fallbackProtocol;

        public bool IsAlwaysOnEnabled()
        {
            return m_alwaysOn;
        }
        private void SetAlwaysOnEnabled(bool value)
        {
            m_alwaysOn = value;
        }
        public bool WasTrustedWiredNetwork()
        {
            return m_wasInTrustedWiredNetwork;
        }
        private void SetWasTrustedWiredNetwork(bool value)
        {
            m_wasInTrustedWiredNetwork = value;
        }
        public bool IsTrustedWiredNetwork()
        {
            return m_inTrustedWiredNetwork;
        }
        private void SetTrustedWiredNetwork(bool value)
        {
            m_inTrustedWiredNetwork = value;
        }
        public bool IsNetworkAvailable()
        {
            return m_inTrustedWirelessNetwork;
        }
        private void SetNetworkAvailable(bool value)
        {
            m_inTrustedWirelessNetwork = value;
        }
        public (string newNetwork, bool acceptTrustedNetwork) GetPreviousNetwork()
        {
            return m_previousNetwork;
        }
        private void SetPreviousNetwork((string newNetwork, bool acceptTrustedNetwork) value)
        {
            this.m_previousNetwork = value;
        }
        public (string newNetwork, bool acceptTrustedNetwork) GetCurrentNetwork()
        {
            return m_currentNetwork;
        }
        private void SetCurrentNetwork((string newNetwork, bool acceptTrustedNetwork) value)
        {
            m_currentNetwork = value;
        }
        public bool IsPreLoginConnected()
        {
            return m_isUserLoggedIn;
        }
        private void SetPreLoginConnected(bool value)
        {
            m_isUserLoggedIn = value;
        }
        public bool IsForceUpdateRequired()
        {
            return m_forceUpdate;
        }
        private void SetForceUpdateRequired(bool value)
        {
            m_forceUpdate = value;
        }
        public bool IsPreLoginInProgress()
        {
            return m_PreLoginInProgress;
        }
        private void SetPreLoginInProgress(bool value)
        {
            m_PreLoginInProgress = value;
        }
        public bool IsSleeping()
        {
            return m_isInSleepMode;
        }
        private void SetSleeping(bool value)
        {
            m_isInSleepMode = value;
        }
        public bool WasConnectedBeforeSleep()
        {
            return m_wasConnectedBeforeSleep;
        }
        private void SetWasConnectedBeforeSleep(bool value)
        {
            m_wasConnectedBeforeSleep = value;
        }
        public bool IsReconnectPending()
        {
            return m_SleepRecoveryFailedAllRetries;
        }
        private void SetReconnectPending(bool value)
        {
            m_SleepRecoveryFailedAllRetries = value;
        }
        /// <summary>
        /// Checks run in order and stop at the first failure, so the stored reason comes from the
        /// first failing check. For example, with always-on enabled and a trusted wired network,
        /// the result is false with "trustedWiredNetwork" and CanConnect is not consulted.
        /// </summary>
        public bool CanConnectAlwaysOn()
        {
            if (!IsAlwaysOnEnabled())
            {
                SetCannotConnectReason("always_on_disabled");
                return false;
            }

            if (IsTrustedWiredNetwork())
            {
                SetCannotConnectReason("trustedWiredNetwork");
                return false;
            }

            return CanConnect();
        }
        public bool CanConnectPreLogin()
        {
            // Short-circuit evaluation means CanConnect runs only when one of the first two flags
            // is set and the wired network is untrusted.
            var isUserOrPreLoginOnly = (IsPreLoginConnected() || IsNetworkAvailable()) && !IsTrustedWiredNetwork() && CanConnect();
            // Whatever CanConnect recorded is overwritten, so after this check the reason is
            // always null.
            SetCannotConnectReason(null);

            return isUserOrPreLoginOnly;
        }

        /// <summary>
        /// Checks are made in a fixed order. A missing network gives "noNetworks". A force update
        /// gives "forceUpdate" unless pre-login is in progress. No protocol, sleep, or a pending
        /// reconnect gives false with a null reason. Example: network "A", force update set, no
        /// pre-login: the result is false with "forceUpdate".
        /// </summary>
        public bool CanConnect()
        {
            if (string.IsNullOrEmpty(GetCurrentNetwork().newNetwork))
            {
                SetCannotConnectReason("noNetworks");
                return false;
            }
            if (IsForceUpdateRequired() && !IsPreLoginInProgress())
            {
                SetCannotConnectReason("forceUpdate");
                return false;
            }
            if (GetCurrentProtocol() == ProtocolType.None || IsSleeping()
                || IsReconnectPending())
            {
                SetCannotConnectReason(null);
                return false;
            }
            SetCannotConnectReason(null);
            return true;
        }

        public string GetCannotConnectReason()
        {
            return this.m_cannotConnectReason;
        }

        private void SetCannotConnectReason(string value)
        {
            m_cannotConnectReason = value;
        }
        public int GetTriggerCount()
        {
            // Compare-exchange with value and comparand both 0 writes only when the field already
            // holds 0, so the field never changes; the call serves as an atomic read of the
            // current count.
            return Interlocked.CompareExchange(ref m_connectionId, value: 0, comparand: 0);
        }
        public bool IsForceUpdatePending()
        {
            return IsForceUpdateRequired() && !IsPreLoginInProgress();
        }
        public bool IsUserTriggered()
        {
            return m_isUserTriggered;
        }
        private void SetUserTriggered(bool value)
        {
            m_isUserTriggered = value;
        }
        public ProtocolType GetCurrentProtocol()
        {
            return m_protocol;
        }
        private void SetCurrentProtocol(ProtocolType value)
        {
            m_protocol = value;
        }
        public ProtocolType GetPrimaryProtocol()
        {
            return this.m_newProtocol;
        }
        private void SetPrimaryProtocol(ProtocolType value)
        {
            this.m_newProtocol = value;
        }
        public string GetDisconnectReason()
        {
            return this.m_lastDisconnectedReason;
        }
        private void SetDisconnectReason(string value)
        {
            this.m_lastDisconnectedReason = value;
        }
        public bool IsUserTriggeredDisconnect()
        {
            return m_isUserTriggeredDisconnect;
        }
        private void SetUserTriggeredDisconnect(bool value)
        {
            m_isUserTriggeredDisconnect = value;
        }
        /// <summary>
        /// True only for the two blocked-device errors. WaitForSdpChannelAsync then asks the
        /// service to reconnect the SDP channel before waiting on it.
        /// </summary>
        public bool ShouldReconnectSdp()
        {
            if (GetLastConnectionError() is
                ConnectionErrorType.PermanentlyBlockedDevice or
                ConnectionErrorType.TemporarilyBlockedDevice)
            {
                return true;
            }

            return false;
        }
        public ConnectionErrorType? GetLastConnectionError()
        {
            return m_connectionError;
        }
        private void SetLastConnectionError(ConnectionErrorType? value)
        {
            m_connectionError = value;
        }

        /// <summary>
        /// Lock-free add: the handler is combined with a snapshot, and the result is published only
        /// if the field still holds that snapshot. Otherwise the loop retries with the newer value
        /// another thread stored.
        /// </summary>
        public void AddConnectionStateChanged(EventHandler handler)
        {
            EventHandler current = m_ConnectedStateTriggered;
            EventHandler previous;
            do
            {
                previous = current;
                var combined = (EventHandler)Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange(ref m_ConnectedStateTriggered, combined, previous);
            }
            while (current != previous);
        }

        /// <summary>
        /// Same retry loop as the add. Delegate.Remove yields null once the last handler is gone,
        /// which makes RaiseConnectionStateChanged a no-op.
        /// </summary>
        public void RemoveConnectionStateChanged(EventHandler handler)
        {
            EventHandler current = m_ConnectedStateTriggered;
            EventHandler previous;
            do
            {
                previous = current;
                var remaining = (EventHandler)Delegate.Remove(previous, handler);
                current = Interlocked.CompareExchange(ref m_ConnectedStateTriggered, remaining, previous);
            }
            while (current != previous);
        }

        /// <summary>
        /// These handlers live in m_DisconnectedStateTriggered and are raised by
        /// RaiseConnectivityRestored.
        /// </summary>
        public void AddConnectivityRestored(EventHandler handler)
        {
            EventHandler current = m_DisconnectedStateTriggered;
            EventHandler previous;
            do
            {
                previous = current;
                var combined = (EventHandler)Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange(ref m_DisconnectedStateTriggered, combined, previous);
            }
            while (current != previous);
        }

        public void RemoveConnectivityRestored(EventHandler handler)
        {
            EventHandler current = m_DisconnectedStateTriggered;
            EventHandler previous;
            do
            {
                previous = current;
                var remaining = (EventHandler)Delegate.Remove(previous, handler);
                current = Interlocked.CompareExchange(ref m_DisconnectedStateTriggered, remaining, previous);
            }
            while (current != previous);
        }

        /// <summary>
        /// Timeout in milliseconds grows linearly with attempts. With a 30000 connection timeout,
        /// the third attempt waits 30000 × 3 = 90000 ms.
        /// </summary>
        private int GetAttemptTimeout()
        {
            return vpnService.GetConnectionTimeout() * connectAttemptCount;
        }

        /// <summary>
        /// Prefers Wi-Fi details when the scanner reports Connected and yields a MAC or an SSID.
        /// Otherwise it falls back to the LAN MAC with an empty SSID, or (null, "") when neither is
        /// available.
        /// </summary>
        private (string macAddress, string wifiSsid) GetNetworkInfo()
        {
            var wifiScannerSvc = _WifiScannerService;
            if (wifiScannerSvc?.CurrentWifiStatus == WifiStatus.Connected)
            {
                var (macAddress, wifiSsid) = GetWifiInfo();
                if (macAddress != null || !string.IsNullOrEmpty(wifiSsid))
                {
                    return (macAddress, wifiSsid);
                }
            }

            var lanMac = GetLanMacAddress();
            return string.IsNullOrEmpty(lanMac) ? (null, string.Empty) : (lanMac, string.Empty);
        }

        /// <summary>
        /// Any scanner exception becomes (null, ""), so event reporting carries on without network
        /// details. A missing MAC is only logged and still returned as-is.
        /// </summary>
        private (string macAddress, string wifiSsid) GetWifiInfo()
        {
            try
            {
                var wifiSsid = _WifiScannerService.GetConnectedSsid() ?? string.Empty;
                var macAddress = _WifiScannerService.GetWifiMacAddress();

                if (string.IsNullOrEmpty(macAddress))
                {
                    logger?.Warn("WiFi connected but failed to get WiFi interface MAC address");
                }

                return (macAddress, wifiSsid);
            }
            catch (Exception ex)
            {
                logger?.Warn(ex, "Failed to get WiFi info for network change event");
                return (null, string.Empty);
            }
        }

        /// <summary>
        /// Returns null when no LAN monitor was given or when reading the MAC throws.
        /// </summary>
        private string GetLanMacAddress()
        {
            try
            {
                return _NetShell?.GetMacAddress();
            }
            catch (Exception ex)
            {
                logger?.Warn(ex, "Failed to get LAN MAC address for network change event");
                return null;
            }
        }

        public ProtocolType? GetFallbackProtocol()
        {
            return m_fallbackProtocol;
        }
        public void SetFallbackProtocol(ProtocolType? value)
        {
            m_fallbackProtocol = value;
        }
        /// <summary>
        /// Exceptions from the service become ConnectionFailed, so WaitForConnectionAsync always
        /// gets an error value instead of a faulted task. Virtual so derived classes can replace
        /// the service call.
        /// </summary>
        protected virtual async Task<ConnectionErrorType> ConnectVpnAsync()
        {
            try
            {
                return await vpnService.OnConnectVpn(IsUserTriggered());
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Connection attempt failed");
                return ConnectionErrorType.ConnectionFailed;
            }
        }

        /// <summary>
        /// Order matters: the probe runs after the tunnel is down and may set a fallback, and the
        /// protocol switch that follows picks up that fallback at once. A throw anywhere here is
        /// only logged, so the callers proceed as if the disconnect finished.
        /// </summary>
        protected virtual async Task DisconnectVpnAsync()
        {
            try
            {
                await vpnService.OnDisconnectVpn(new DisconnectVpnArgs()
                {
                    disconnectReason = GetDisconnectReason(),
                    userTriggered = IsUserTriggeredDisconnect()
                });
                ProbeRestrictedNetwork();

                // Old value kept only so a protocol change can be logged.
                var oldFallback = GetCurrentProtocol();
                SetCurrentProtocol(GetFallbackProtocol() ?? GetPrimaryProtocol());

                if (oldFallback != GetCurrentProtocol())
                {
                    logger.Info($"Disconnect complete: CurrentProtocol {oldFallback} -> {GetCurrentProtocol()} " +
                                    $"(FallbackProtocol={GetFallbackProtocol()}, NewProtocol={GetPrimaryProtocol()})");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Disconnection attempt failed");
            }
        }

        /// <summary>
        /// Probes only when all three hold: at least WgFailureThresholdForProbe failures, WireGuard
        /// in use, and no fallback chosen yet. Example: counter 3, WireGuard, fallback null leads
        /// to a probe; counter 2 or an existing fallback returns early.
        /// </summary>
        private void ProbeRestrictedNetwork()
        {
            if (wireGuardFailureCount < WgFailureThresholdForProbe || GetCurrentProtocol() != ProtocolType.WireGuard || GetFallbackProtocol() != null)
                return;

            logger.Warn($"Probing restricted-network status (counter={wireGuardFailureCount})");

            bool isRestricted;
            try
            {
                isRestricted = vpnService.IsRestrictedConnection();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.Warn(ex, "IsRestrictedConnection threw; treating as not-restricted");
                isRestricted = false;
            }

            if (!isRestricted)
            {
                logger.Warn($"Restricted-network probe: not restricted (counter={wireGuardFailureCount}); staying on WireGuard");
                return;
            }

            // Only the fallback is set here. DisconnectVpnAsync makes it the current protocol
            // right after this method returns.
            SetFallbackProtocol(ProtocolType.OpenVPN);
            logger.Warn("Restricted network detected, falling back to OpenVPN");

            // Reported on the thread pool without awaiting, so a slow reporter does not hold up
            // the disconnect.
            _ = Task.Run(ReportWireGuardFallback);
        }
        /// <summary>
        /// Runs the work for the state just entered. Connecting, Disconnecting and Reconnecting
        /// return the trigger their flow produced. Connected and Disconnected only report events
        /// and reset counters, returning null.
        /// </summary>
        protected override async Task<TriggerInstance> OnStateChanged(VPNConnectionState state)
        {
            TriggerInstance triggerInstance = null;
            logger.Info($"Handling new vpn state: {state}");

            switch (state)
            {
                case VPNConnectionState.Connecting:
                {
                    triggerInstance = await RunConnectFlowAsync();
                    break;
                }
                case VPNConnectionState.Disconnecting:
                {
                    // Clearing the counter and the fallback before DisconnectFlowAsync means the
                    // probe inside DisconnectVpnAsync does not fire on this path. The next connect
                    // starts from the primary protocol.
                    if (GetFallbackProtocol() != null || wireGuardFailureCount > 0)
                    {
                        logger.Info($"Disconnecting entry: resetting fallback state (was: FallbackProtocol={GetFallbackProtocol()}, counter={wireGuardFailureCount})");
                    }
                    SetFallbackProtocol(null);
                    wireGuardFailureCount = 0;

                    triggerInstance = await DisconnectFlowAsync();
                    break;
                }
                case VPNConnectionState.Reconnecting:
                {
                    triggerInstance = await ReconnectWithRetryAsync();
                    break;
                }
                case VPNConnectionState.Connected:
                {
                    // Closes a network change that began while Connected by reporting its end,
                    // using the network details as they are now.
                    if (m_reportEventNetworkChange)
                    {
                        m_reportEventNetworkChange = false;
                        var (macAddress, wifiSsid) = GetNetworkInfo();
                        _mlvpnService.ReportEvent(ReportingEventV2.BuildNetworkChangeEndEvent(DateTime.UtcNow, macAddress, wifiSsid));
                    }
                    
                    ResetConnectionAttempts();
                    break;
                }
                case VPNConnectionState.Disconnected:
                {
                    // A network change that ends in Disconnected is reported as failed, with
                    // AuthenticationFailed as the extracted error.
                    if (m_reportEventNetworkChange)
                    {
                        m_reportEventNetworkChange = false;
                        var (macAddress, wifiSsid) = GetNetworkInfo();
                        _mlvpnService.ReportEvent(ReportingEventV2.BuildNetworkChangeFailedEvent(
                            DateTime.UtcNow,
                            ErrorExtractor.Get(ConnectionError.AuthenticationFailed),
                            macAddress,
                            wifiSsid));
                    }
                    
                    ResetConnectionAttempts();
                    break;
                }
            }

            logger.Info($"New vpn state handled: {state}");

            return triggerInstance;
        }

        /// <summary>
        /// Clears the stored error, so the blocked-device back-off and the SDP reconnect stop
        /// applying to the next attempt.
        /// </summary>
        private void ResetConnectionAttempts()
        {
            SetLastConnectionError(null);
            connectAttemptCount = 0;
            reconnectDelayMinutes = 1;
        }
        /// <summary>
        /// Called when a state's handler is abandoned. Only Connecting and Reconnecting need
        /// cleanup; other states do nothing here.
        /// </summary>
        protected override async Task OnStateChangeHandlerCancelled(VPNConnectionState state)
        {
            logger.Info($"Cancelling {state} vpn state handler");
            switch (state)
            {
                case VPNConnectionState.Connecting:
                {
                    try
                    {
                        // Cancelling ends the SDP wait or attempt timer. ObjectDisposedException
                        // is ignored because the connect flow disposes the source once its attempt
                        // settles.
                        m_cancellationTokenSource.Cancel();
                    }
                    catch (ObjectDisposedException)
                    {
                    }

                    await DisconnectVpnAsync();
                    break;
                }
                case VPNConnectionState.Reconnecting:
                {
                    try
                    {
                        m_cancellationTokenSource.Cancel();
                    }
                    catch (ObjectDisposedException)
                    {
                    }

                    // Under the lock, either a connect call already started and must be undone
                    // with a disconnect, or none started and the flag tells
                    // ReconnectWithRetryAsync not to start one.
                    Task disconnectTask = null;
                    lock (m_connectingCancellationLock)
                    {
                        if (m_isConnecting)
                        {
                            disconnectTask = DisconnectVpnAsync();
                        }
                        else
                        {
                            m_clearConnectingStateHandlerCalledFirst = true;
                        }
                    }

                    // Awaited outside the lock so the lock is never held across an await.
                    if (disconnectTask != null)
                    {
                        await disconnectTask;
                    }
                    break;
                }
            }
        }

        public void SetVpnService(IVpnService service)
        {
            vpnService = service;
        }

        public void SetProtocolConnector(IDpcEventReporter connector)
        {
            m_protocolConnector = connector;
        }
        /// <summary>
        /// Resets the handshake flags with the cancellation handler, tears down any tunnel, waits
        /// for the SDP channel, then starts one timed attempt. It differs from RunConnectFlowAsync
        /// by disconnecting first and by the lock that lets cancellation win before ConnectVpnAsync
        /// starts.
        /// </summary>
        private async Task<TriggerInstance> ReconnectWithRetryAsync()
        {
            m_cancellationTokenSource = new CancellationTokenSource();
            m_clearConnectingStateHandlerCalledFirst = false;
            m_isConnecting = false;

            await DisconnectVpnAsync();

            if (await WaitForSdpChannelAsync())
            {
                connectAttemptCount++;
                // The timer starts before the connect call so the timeout covers the whole
                // attempt.
                var connectionTimeout = Task.Delay(GetAttemptTimeout(), m_cancellationTokenSource.Token);

                Task<ConnectionErrorType> connectionTask;
                lock (m_connectingCancellationLock)
                {
                    // Cancellation arrived between the SDP wait and this point, so no connect call
                    // is made and no trigger is returned.
                    if (m_clearConnectingStateHandlerCalledFirst)
                    {
                        return null;
                    }

                    m_isConnecting = true;
                    connectionTask = ConnectVpnAsync();
                }
                
                return await WaitForConnectionAsync(connectionTask, connectionTimeout);
            }
            logger?.Info("Sdp channel failed to open, cancelling current connection attempt.");
            // The source is disposed on the failure path; a later Cancel on it is absorbed by the
            // cancellation handler.
            m_cancellationTokenSource.Dispose();
            return new TriggerInstance { Type = VpnConnectionTrigger.ConnectingFailed, Param = ConnectionErrorType.ConnectionFailed };
        }

        /// <summary>
        /// Turns the IPv6 blocker off, disconnects, then compares the snapshot with the current
        /// network and takes a new snapshot. If the network moved while connected and CanConnect
        /// allows, it returns Connect with Param true; otherwise it returns DisconnectingSucceeded.
        /// </summary>
        private async Task<TriggerInstance> DisconnectFlowAsync()
        {
            m_ipv6ComponentBlocker?.Disable();
            await DisconnectVpnAsync();
            
            var network = GetPreviousNetwork();
            var lastNetwork = GetCurrentNetwork();
            var networkChanged = network.newNetwork != lastNetwork.newNetwork || network.acceptTrustedNetwork != lastNetwork.acceptTrustedNetwork;
            SetPreviousNetwork(GetCurrentNetwork());

            if (networkChanged && CanConnect())
                return new TriggerInstance { Type = VpnConnectionTrigger.Connect, Param = true };
            return new TriggerInstance { Type = VpnConnectionTrigger.DisconnectingSucceeded };
        }

        private async Task<TriggerInstance> RunConnectFlowAsync()
        {
            m_cancellationTokenSource = new CancellationTokenSource();
            // Records whether this connection started on a trusted wired network. The
            // trusted-wired checks compare against this snapshot later.
            SetWasTrustedWiredNetwork(IsTrustedWiredNetwork());

            if (await WaitForSdpChannelAsync())
            {
                connectAttemptCount++;
                var connectionTimeout = Task.Delay(GetAttemptTimeout(), m_cancellationTokenSource.Token);
                var connectionTask = ConnectVpnAsync();
                // The IPv6 blocker is enabled only after the connect call has started.
                // DisconnectFlowAsync disables it again.
                m_ipv6ComponentBlocker?.Enable();
                return await WaitForConnectionAsync(connectionTask, connectionTimeout);
            }
            logger?.Info("Sdp channel failed to open, cancelling current connection attempt.");
            m_cancellationTokenSource.Dispose();
            return new TriggerInstance { Type = VpnConnectionTrigger.ConnectingFailed, Param = ConnectionErrorType.ConnectionFailed };
        }

        /// <summary>
        /// Races the connect call against the timer. If the connect finishes first, the timer is
        /// cancelled and the service result is mapped to success or failure. A cancelled timer
        /// means the handler was cancelled. A timer that ran out means a timeout. In both later
        /// cases the connect call is still awaited before returning.
        /// </summary>
        private async Task<TriggerInstance> WaitForConnectionAsync(Task<ConnectionErrorType> connectionTask, Task timeoutTask)
        {
            var completedTask = await Task.WhenAny(connectionTask, timeoutTask);
            if (completedTask == connectionTask)
            {
                // Cancel stops the pending delay before the source is disposed. Awaiting the
                // finished task then yields its error value without blocking.
                m_cancellationTokenSource.Cancel();
                m_cancellationTokenSource.Dispose();
                var connectionResult = await connectionTask;
                if (connectionResult == ConnectionErrorType.None)
                {
                    return new TriggerInstance { Type = VpnConnectionTrigger.ConnectingSucceeded };
                }
                return new TriggerInstance { Type = VpnConnectionTrigger.ConnectingFailed, Param = connectionResult };
            }

            // The delay ends as canceled only when the token was cancelled from outside, which
            // here is OnStateChangeHandlerCancelled.
            if (timeoutTask.IsCanceled)
            {
                logger?.Info("Connecting timeout task cancelled");
                m_cancellationTokenSource.Dispose(); 
                await connectionTask;
                return new TriggerInstance { Type = VpnConnectionTrigger.ConnectingFailed, Param = ConnectionErrorType.ConnectionFailed };
            }

            // The timer ran out. The log converts milliseconds to seconds, for example 90000 ms is
            // logged as 90.
            logger?.Info($"Connecting timeout occured- Failed to complete connection under {GetAttemptTimeout()/1000} seconds.");
            m_cancellationTokenSource.Dispose();
            TriggerStateChange(VpnConnectionTrigger.ConnectingFailed, ConnectionErrorType.ConnectionTimeout);
            await connectionTask;
            return new TriggerInstance { Type = VpnConnectionTrigger.ConnectingFailed, Param = ConnectionErrorType.ConnectionTimeout };
        }

        /// <summary>
        /// Waits until the SDP channel can send. After a TemporarilyBlockedDevice error it first
        /// sleeps for the back-off, which goes 1, 2, 4, 8, 16, 32 and then stays at 32 minutes.
        /// Cancelling the token during that sleep throws out of the flow.
        /// </summary>
        private async Task<bool> WaitForSdpChannelAsync()
        {
            if (this.GetLastConnectionError() is ConnectionErrorType.TemporarilyBlockedDevice)
            {
                logger?.Info($"Delaying connection for {this.reconnectDelayMinutes} minute(s)...");
                await Task.Delay(TimeSpan.FromMinutes(reconnectDelayMinutes), m_cancellationTokenSource.Token);
                reconnectDelayMinutes = reconnectDelayMinutes * 2 > 32 ? 32 : reconnectDelayMinutes * 2;
            }

            if (ShouldReconnectSdp())
            {
                vpnService.ReconnectSdp();
            }
            // The returned bool decides whether the caller starts a connect attempt or reports
            // ConnectingFailed with ConnectionFailed.
            return await vpnService.WhenOpenedAndCanSend(m_cancellationTokenSource.Token);
        }

        /// <summary>
        /// Handlers receive this machine as sender and null event args. Nothing happens when no
        /// handler is attached.
        /// </summary>
        public void RaiseConnectionStateChanged()
        {
            m_ConnectedStateTriggered?.Invoke(this, null);
        }

        public void RaiseConnectivityRestored()
        {
            m_DisconnectedStateTriggered?.Invoke(this, null);
        }

        private void ReportWireGuardFallback()
        {
            // Does nothing when no protocol connector was set through SetProtocolConnector.
            this.m_protocolConnector?.ReportEvent("WireGuard", false, TimeSpan.Zero, true);
        }

        /// <summary>
        /// Starts in Disconnected. Only the event reporter is used without a null check; the IPv6
        /// blocker, pre-login store, Wi-Fi scanner and LAN monitor may be null and are checked
        /// where used.
        /// </summary>
        public VpnConnectionStateMachine(EventReporterBase eventReporter, IFeatureToggle ipv6NetComponentBlocker = null, InMemoryPreLoginStateStore preLoginStateStore = null, IWifiScannerSvc wifiScannerService = null, LanConnectivityMonitor lanMonitor = null) : base(VPNConnectionState.Disconnected)
        {
            logger = NLog.LogManager.GetCurrentClassLogger();
            reconnectDelayMinutes = 1;
            m_cannotConnectReason = string.Empty;
            m_connectingCancellationLock = new object();
            
            if (ipv6NetComponentBlocker == null)
            {
                logger?.Info("IPv6 Component blocker is not valid");
            }
            m_ipv6ComponentBlocker = ipv6NetComponentBlocker;
            _mlvpnService = eventReporter;
            m_preLoginStateStore = preLoginStateStore;
            _WifiScannerService = wifiScannerService;
            _NetShell = lanMonitor;
            
            // Each Transition names a trigger, optionally a bool check named after state and
            // trigger, and a target state. From Disconnected every listed trigger leads to
            // Connecting. Triggers such as NetworkChanged or ProtocolChanged have no entry here,
            // so in this state they only update flags in OnTriggerFired.
            base.State(VPNConnectionState.Disconnected).Transition(
                    VpnConnectionTrigger.Connect, () => DisconnectedOnConnect(),
                    VPNConnectionState.Connecting)
                .Transition(VpnConnectionTrigger.AlwaysOnChanged,() => DisconnectedOnAlwaysOnChanged(),
                    VPNConnectionState.Connecting)
                .Transition(VpnConnectionTrigger.TrustedWiredNetworkChanged,() => DisconnectedOnTrustedWiredChanged(),
                    VPNConnectionState.Connecting)
                .Transition(VpnConnectionTrigger.TrustedWirelessNetworkChanged,() => DisconnectedOnTrustedWirelessChanged(),
                    VPNConnectionState.Connecting)
                .Transition(VpnConnectionTrigger.LoggedIn, () => DisconnectedOnLoggedIn(),
                    VPNConnectionState.Connecting)
                .Transition(VpnConnectionTrigger.SleepModeChanged, () => DisconnectedOnSleepModeChanged(),
                    VPNConnectionState.Connecting);

            // ConnectingFailed, Reconnect, ProtocolChanged and WireGuardConnectionFailed re-enter
            // Connecting, so each one starts a fresh attempt with a longer timeout. Disconnect and
            // the other listed conditions lead to Disconnecting.
            base.State(VPNConnectionState.Connecting).Transition(VpnConnectionTrigger.Disconnect, () => ConnectingOnDisconnect(),
                    VPNConnectionState.Disconnecting)
                .Transition(VpnConnectionTrigger.ConnectingFailed, VPNConnectionState.Connecting)
                .Transition(VpnConnectionTrigger.TrustedWiredNetworkChanged, () => ConnectingOnTrustedWiredChanged(),
                    VPNConnectionState.Disconnecting)
                .Transition(VpnConnectionTrigger.ConnectingSucceeded, VPNConnectionState.Connected)
                .Transition(VpnConnectionTrigger.Reconnect, VPNConnectionState.Connecting)
                .Transition(VpnConnectionTrigger.NetworkChanged, VPNConnectionState.Disconnecting)
                .Transition(VpnConnectionTrigger.ProtocolChanged, VPNConnectionState.Connecting)
                .Transition(VpnConnectionTrigger.ReconnectAttempted, VPNConnectionState.Disconnecting)
                .Transition(VpnConnectionTrigger.WireGuardConnectionFailed, VPNConnectionState.Connecting)
                .Transition(VpnConnectionTrigger.ForceUpdateChanged, () => ConnectingOnForceUpdateChanged(),
                    VPNConnectionState.Disconnecting)
                .Transition(VpnConnectionTrigger.UserPreLoginStarting, () => ConnectingOnPreLoginStarting(),
                    VPNConnectionState.Disconnecting)
                .Transition(VpnConnectionTrigger.SleepModeChanged, () => ConnectingOnSleepModeChanged(),
                    VPNConnectionState.Disconnecting);

            // Once connected, failures and protocol changes lead to Reconnecting rather than
            // Connecting, so the old tunnel is torn down first. ConnectionInterrupted leads to
            // Interrupted.
            base.State(VPNConnectionState.Connected).Transition(VpnConnectionTrigger.Disconnect, () => ConnectedOnDisconnect(),
                    VPNConnectionState.Disconnecting)
                .Transition(VpnConnectionTrigger.ConnectingFailed, VPNConnectionState.Reconnecting)
                .Transition(VpnConnectionTrigger.TrustedWiredNetworkChanged, () => ConnectedOnTrustedWiredChanged(),
                    VPNConnectionState.Disconnecting)
                .Transition(VpnConnectionTrigger.Reconnect, VPNConnectionState.Reconnecting)
                .Transition(VpnConnectionTrigger.NetworkChanged, VPNConnectionState.Disconnecting)
                .Transition(VpnConnectionTrigger.ConnectionInterrupted, VPNConnectionState.Interrupted)
                .Transition(VpnConnectionTrigger.ProtocolChanged, VPNConnectionState.Reconnecting)
                .Transition(VpnConnectionTrigger.ReconnectAttempted, VPNConnectionState.Disconnecting)
                .Transition(VpnConnectionTrigger.WireGuardConnectionFailed, VPNConnectionState.Reconnecting)
                .Transition(VpnConnectionTrigger.ForceUpdateChanged, () => ConnectedOnForceUpdateChanged(),
                    VPNConnectionState.Disconnecting)
                .Transition(VpnConnectionTrigger.UserPreLoginStarting, () => ConnectedOnPreLoginStarting(),
                    VPNConnectionState.Disconnecting)
                .Transition(VpnConnectionTrigger.SleepModeChanged, () => ConnectedOnSleepModeChanged(),
                    VPNConnectionState.Disconnecting);

            // Besides finishing into Disconnected, an always-on, trusted-wired, connect or sleep
            // change can send the machine straight back to Connecting.
            base.State(VPNConnectionState.Disconnecting)
                .Transition(VpnConnectionTrigger.DisconnectingSucceeded, VPNConnectionState.Disconnected)
                .Transition(VpnConnectionTrigger.AlwaysOnChanged, () => DisconnectingOnAlwaysOnChanged(),
                    VPNConnectionState.Connecting)
                .Transition(VpnConnectionTrigger.TrustedWiredNetworkChanged, () => DisconnectingOnTrustedWiredChanged(),
                    VPNConnectionState.Connecting)
                .Transition(VpnConnectionTrigger.Connect, () => DisconnectingOnConnect(),
                    VPNConnectionState.Connecting)
                .Transition(VpnConnectionTrigger.SleepModeChanged, () => DisconnectingOnSleepModeChanged(),
                    VPNConnectionState.Connecting);

            // Mirrors the Connecting table but stays in Reconnecting on failure, so each retry
            // goes through ReconnectWithRetryAsync again.
            base.State(VPNConnectionState.Reconnecting)
                .Transition(VpnConnectionTrigger.Disconnect, () => ReconnectingOnDisconnect(),
                    VPNConnectionState.Disconnecting)
                .Transition(VpnConnectionTrigger.ConnectingFailed, VPNConnectionState.Reconnecting)
                .Transition(VpnConnectionTrigger.TrustedWiredNetworkChanged, () => ReconnectingOnTrustedWiredChanged(),
                    VPNConnectionState.Disconnecting)
                .Transition(VpnConnectionTrigger.ConnectingSucceeded, VPNConnectionState.Connected)
                .Transition(VpnConnectionTrigger.Reconnect, VPNConnectionState.Reconnecting)
                .Transition(VpnConnectionTrigger.NetworkChanged, VPNConnectionState.Disconnecting)
                .Transition(VpnConnectionTrigger.ProtocolChanged, VPNConnectionState.Reconnecting)
                .Transition(VpnConnectionTrigger.ReconnectAttempted, VPNConnectionState.Disconnecting)
                .Transition(VpnConnectionTrigger.WireGuardConnectionFailed, VPNConnectionState.Reconnecting)
                .Transition(VpnConnectionTrigger.ForceUpdateChanged, () => ReconnectingOnForceUpdateChanged(),
                    VPNConnectionState.Disconnecting)
                .Transition(VpnConnectionTrigger.UserPreLoginStarting, () => ReconnectingOnPreLoginStarting(),
                    VPNConnectionState.Disconnecting)
                .Transition(VpnConnectionTrigger.SleepModeChanged, () => ReconnectingOnSleepModeChanged(),
                    VPNConnectionState.Disconnecting);

            // ConnectionRestored returns to Connected. A second ConnectionInterrupted, a failure
            // or a protocol change leads to Reconnecting.
            base.State(VPNConnectionState.Interrupted)
                .Transition(VpnConnectionTrigger.Disconnect, () => InterruptedOnDisconnect(),
                    VPNConnectionState.Disconnecting)
                .Transition(VpnConnectionTrigger.ConnectingFailed, VPNConnectionState.Reconnecting)
                .Transition(VpnConnectionTrigger.TrustedWiredNetworkChanged, () => InterruptedOnTrustedWiredChanged(),
                    VPNConnectionState.Disconnecting)
                .Transition(VpnConnectionTrigger.ConnectionRestored, VPNConnectionState.Connected)
                .Transition(VpnConnectionTrigger.Reconnect, VPNConnectionState.Reconnecting)
                .Transition(VpnConnectionTrigger.ConnectionInterrupted, VPNConnectionState.Reconnecting)
                .Transition(VpnConnectionTrigger.NetworkChanged, VPNConnectionState.Disconnecting)
                .Transition(VpnConnectionTrigger.ProtocolChanged, VPNConnectionState.Reconnecting)
                .Transition(VpnConnectionTrigger.ReconnectAttempted, VPNConnectionState.Disconnecting)
                .Transition(VpnConnectionTrigger.ForceUpdateChanged, () => InterruptedOnForceUpdateChanged(),
                    VPNConnectionState.Disconnecting)
                .Transition(VpnConnectionTrigger.UserPreLoginStarting, () => InterruptedOnPreLoginStarting(),
                    VPNConnectionState.Disconnecting)
                .Transition(VpnConnectionTrigger.SleepModeChanged, () => InterruptedOnSleepModeChanged(),
                    VPNConnectionState.Disconnecting);
        }
        /// <summary>
        /// Runs for every trigger before the transition. It updates state from Param and returns
        /// false when the trigger brings no change, which logs it as ignored and leaves the trigger
        /// count unchanged. Triggers not handled in the switch keep stateChanged true.
        /// </summary>
        protected override bool OnTriggerFired(TriggerInstance trigger)
        {
            var stateChanged = true;
            logger.Info($"Handling new vpn trigger: {trigger}");

            switch (trigger.Type)
            {
                case VpnConnectionTrigger.AlwaysOnChanged:
                {
                    var newValue = (bool)trigger.Param;
                    // Value-carrying triggers count only when the value actually differs, so
                    // repeating the same value is ignored although the flag is written again.
                    stateChanged = IsAlwaysOnEnabled() != newValue; //check if changed
                    SetAlwaysOnEnabled(newValue);
                    break;
                }
                case VpnConnectionTrigger.TrustedWiredNetworkChanged:
                {
                    var newValue = (bool)trigger.Param;
                    stateChanged = IsTrustedWiredNetwork() != newValue; //check if changed
                    SetTrustedWiredNetwork(newValue);
                    break;
                }
                case VpnConnectionTrigger.TrustedWirelessNetworkChanged:
                {
                    var newValue = (bool)trigger.Param;
                    stateChanged = IsNetworkAvailable() != newValue; //check if changed
                    SetNetworkAvailable(newValue);
                    break;
                }
                case VpnConnectionTrigger.NetworkChanged:
                {
                    var newValue = ((string newNetwork, bool acceptTrustedNetwork))trigger.Param;
                    var currentValue = GetCurrentNetwork();
                    // Accepted only if the network name or the trusted flag differs from the
                    // stored current network.
                    stateChanged = currentValue.newNetwork != newValue.newNetwork || currentValue.acceptTrustedNetwork != newValue.acceptTrustedNetwork; //check if changed
                    SetCurrentNetwork(newValue);
                    
                    var previousNetwork = GetPreviousNetwork();
                    var currentNetwork = GetCurrentNetwork();
                    // A start event is reported only when the new network differs from the last
                    // snapshot while Connected. The flag makes the next Connected or Disconnected
                    // entry report the matching end.
                    if (previousNetwork.newNetwork != currentNetwork.newNetwork || previousNetwork.acceptTrustedNetwork != currentNetwork.acceptTrustedNetwork)
                    {
                        if (base.CurrentState == VPNConnectionState.Connected)
                        {
                            m_reportEventNetworkChange = true;
                            var (macAddress, wifiSsid) = GetNetworkInfo();
                            _mlvpnService.ReportEvent(ReportingEventV2.BuildNetworkChangeStartEvent(DateTime.UtcNow, macAddress, wifiSsid));
                        }
                    }

                    // While disconnected there is no tunnel to move, so the snapshot follows the
                    // current network and DisconnectFlowAsync will see no change.
                    if (base.CurrentState == VPNConnectionState.Disconnected)
                    {
                        SetPreviousNetwork(GetCurrentNetwork());
                    }
                    break;
                }
                case VpnConnectionTrigger.LoggedIn:
                {
                    SetPreLoginConnected((bool)trigger.Param);

                    // If VPN is already connected from the PreLogin session, skip reconnection
                    if (m_preLoginStateStore?.HasRestorableState() == true && base.CurrentState == VPNConnectionState.Connected)
                    {
                        logger.Info("[PreLogin] VPN already connected from PreLogin session, skipping Launch transition");
                        stateChanged = false;
                    }
                    break;
                }
                case VpnConnectionTrigger.ProtocolChanged:
                {
                    var protocol = (ProtocolType)trigger.Param;
                    stateChanged = GetPrimaryProtocol() != protocol;
                    SetPrimaryProtocol(protocol);
                    // Outside Disconnected the current protocol is left alone until the next
                    // disconnect assigns it.
                    if (base.CurrentState == VPNConnectionState.Disconnected)
                    {
                        SetCurrentProtocol(GetPrimaryProtocol());
                    }                    
                    break;
                }
                case VpnConnectionTrigger.ConnectingFailed:
                {
                    // Stored for the next attempt: blocked-device errors trigger the back-off and
                    // an SDP reconnect in WaitForSdpChannelAsync.
                    SetLastConnectionError((ConnectionErrorType)trigger.Param);
                    break;
                }
                case VpnConnectionTrigger.ForceUpdateChanged:
                {
                    // Sets the flag to true whatever Param holds, and stateChanged stays true.
                    SetForceUpdateRequired(true);
                    break;
                }
                case VpnConnectionTrigger.UserPreLoginStarting:
                {
                    var newValue = (bool)trigger.Param;
                    stateChanged = IsPreLoginInProgress() != newValue;
                    SetPreLoginInProgress(newValue);
                    logger.Info($"[PreLogin] PreLoginInProgress={IsPreLoginInProgress()}");
                    break;
                }
                case VpnConnectionTrigger.WireGuardConnectionFailed:
                {
                    // Only counts the failure. The probe itself runs inside DisconnectVpnAsync.
                    wireGuardFailureCount++;
                    logger.Warn($"WG connection attempt {wireGuardFailureCount} failed; will probe restricted-network status during next Disconnect if counter reaches {WgFailureThresholdForProbe}");
                    break;
                }
                case VpnConnectionTrigger.SleepModeChanged:
                {
                    var newValue = (bool)trigger.Param;
                    stateChanged = IsSleeping() != newValue;
                    // The flag is captured only when going to sleep, so waking keeps the value
                    // from the moment sleep began.
                    if (stateChanged && newValue)
                    {
                        SetWasConnectedBeforeSleep(base.CurrentState != VPNConnectionState.Disconnected &&
                                   base.CurrentState != VPNConnectionState.Disconnecting);
                    }
                    SetSleeping(newValue);
                    logger.Info($"Sleep mode: {IsSleeping()}, CanConnect: {CanConnect()}, WasConnectedBeforeSleep: {WasConnectedBeforeSleep()}");
                    break;
                }
                case VpnConnectionTrigger.ReconnectAttempted:
                {
                    // Outside Disconnected this marks a reconnect as pending, which makes
                    // CanConnect refuse until it is cleared below.
                    SetReconnectPending(base.CurrentState != VPNConnectionState.Disconnected);
                    break;
                }
            }
            
            // Only a Connect trigger can mark the request as user-triggered; every other trigger
            // resets the flag.
            if (trigger.Type == VpnConnectionTrigger.Connect)
            {
                SetUserTriggered((bool)trigger.Param);
            }
            else
            {
                SetUserTriggered(false);
            }

            // A user Connect or a login clears a pending reconnect so CanConnect can succeed
            // again.
            if (IsUserTriggered() || trigger.Type == VpnConnectionTrigger.LoggedIn)
            {
                SetReconnectPending(false);
            }
            
            if (trigger.Type == VpnConnectionTrigger.Disconnect)
            {
                // Disconnect carries a (reason, user-triggered) tuple. Reconnect and
                // ReconnectAttempted carry only a reason string and also drop the fallback and
                // failure count so the next connect returns to the primary protocol. Every other
                // trigger uses its own text as the reason.
                var (reason, isUserTriggered) = ((string disconnectReason, bool userTriggered))trigger.Param;
                SetDisconnectReason(reason);
                SetUserTriggeredDisconnect(isUserTriggered);
            }
            else if (trigger.Type is VpnConnectionTrigger.Reconnect or VpnConnectionTrigger.ReconnectAttempted)
            {
                SetDisconnectReason((string)trigger.Param);
                SetUserTriggeredDisconnect(false);
                SetFallbackProtocol(null);
                wireGuardFailureCount = 0;
            }
            else
            {
                SetDisconnectReason(trigger.ToString());
                SetUserTriggeredDisconnect(false);
            }

            // An ignored trigger still leaves its flags, user-triggered state and disconnect
            // reason updated.
            if (!stateChanged)
            {
                logger.Info($"Vpn trigger {trigger} ignored");
                return false;
            }
            
            Interlocked.Increment(ref m_connectionId);
            return true;
        }

        /// <summary>
        /// Connect from Disconnected proceeds when CanConnect passes.
        /// </summary>
        private bool DisconnectedOnConnect()
        {
            return CanConnect();
        }

        private bool DisconnectedOnAlwaysOnChanged()
        {
            return CanConnectAlwaysOn();
        }

        private bool DisconnectedOnTrustedWiredChanged()
        {
            return CanConnectAlwaysOn();
        }

        /// <summary>
        /// Only the trusted-wireless flag turning true can start a connection here.
        /// </summary>
        private bool DisconnectedOnTrustedWirelessChanged()
        {
            return (IsNetworkAvailable() && CanConnect());
        }

        /// <summary>
        /// Tries the pre-login check first; the always-on check then decides the stored reason when
        /// that fails.
        /// </summary>
        private bool DisconnectedOnLoggedIn()
        {
            return CanConnectPreLogin() || CanConnectAlwaysOn();
        }

        /// <summary>
        /// On wake, always-on reconnects on its own. Otherwise the machine reconnects if it was
        /// connected before sleep, CanConnect passes, and the wired network is untrusted or was
        /// already trusted when the last connection started. Example: was connected, now on a
        /// trusted wire that was untrusted before, and always-on off gives false.
        /// </summary>
        private bool DisconnectedOnSleepModeChanged()
        {
            return CanConnectAlwaysOn() || (WasConnectedBeforeSleep() && CanConnect() && (!IsTrustedWiredNetwork() || WasTrustedWiredNetwork()));
        }

        /// <summary>
        /// With always-on able to connect, a Disconnect is refused and the attempt continues.
        /// </summary>
        private bool ConnectingOnDisconnect()
        {
            return !CanConnectAlwaysOn();
        }

        /// <summary>
        /// Leaves only when the wired network became trusted after this connection started; a
        /// network already trusted at connect time does not end it.
        /// </summary>
        private bool ConnectingOnTrustedWiredChanged()
        {
            return (IsTrustedWiredNetwork() && !WasTrustedWiredNetwork());
        }
        private bool ConnectingOnForceUpdateChanged()
        {
            // A force update ends the attempt unless pre-login is in progress.
            return IsForceUpdatePending();
        }
        private bool ConnectingOnPreLoginStarting()
        {
            return IsForceUpdatePending();
        }
        /// <summary>
        /// Only going to sleep interrupts the attempt; waking while connecting changes nothing.
        /// </summary>
        private bool ConnectingOnSleepModeChanged()
        {
            return IsSleeping();
        }

        /// <summary>
        /// Same rule as while connecting: always-on keeps the tunnel up against a Disconnect.
        /// </summary>
        private bool ConnectedOnDisconnect()
        {
            return !CanConnectAlwaysOn();
        }

        /// <summary>
        /// Compares with the snapshot taken when the connect flow began.
        /// </summary>
        private bool ConnectedOnTrustedWiredChanged()
        {
            return (IsTrustedWiredNetwork() && !WasTrustedWiredNetwork());
        }
        private bool ConnectedOnForceUpdateChanged()
        {
            return IsForceUpdatePending();
        }

        private bool ConnectedOnPreLoginStarting()
        {
            // The pre-login trigger ends the connection only if a force update is pending once the
            // new pre-login value is applied.
            return IsForceUpdatePending();
        }
        private bool ConnectedOnSleepModeChanged()
        {
            return IsSleeping();
        }

        /// <summary>
        /// Leaving Disconnecting early for always-on uses the same check as from Disconnected.
        /// </summary>
        private bool DisconnectingOnAlwaysOnChanged()
        {
            return CanConnectAlwaysOn();
        }

        private bool DisconnectingOnTrustedWiredChanged()
        {
            return CanConnectAlwaysOn();
        }

        private bool DisconnectingOnConnect()
        {
            return CanConnect();
        }

        /// <summary>
        /// Same wake-up rule as from Disconnected, so a sleep change during disconnecting can lead
        /// straight back to Connecting.
        /// </summary>
        private bool DisconnectingOnSleepModeChanged()
        {
            return CanConnectAlwaysOn() || (WasConnectedBeforeSleep() && CanConnect() && (!IsTrustedWiredNetwork() || WasTrustedWiredNetwork()));
        }

        private bool ReconnectingOnDisconnect()
        {
            // Always-on keeps the retries going against a Disconnect.
            return !CanConnectAlwaysOn();
        }

        private bool ReconnectingOnTrustedWiredChanged()
        {
            // Ends the retries only when the wired network became trusted after the last connect
            // started.
            return (IsTrustedWiredNetwork() && !WasTrustedWiredNetwork());
        }
        private bool ReconnectingOnForceUpdateChanged()
        {
            return IsForceUpdatePending();
        }
        private bool ReconnectingOnPreLoginStarting()
        {
            return IsForceUpdatePending();
        }
        /// <summary>
        /// Entering sleep stops the retries and moves to Disconnecting.
        /// </summary>
        private bool ReconnectingOnSleepModeChanged()
        {
            return IsSleeping();
        }

        private bool InterruptedOnDisconnect()
        {
            // The same always-on rule applies while interrupted.
            return !CanConnectAlwaysOn();
        }

        private bool InterruptedOnTrustedWiredChanged()
        {
            // Uses the trusted-wired snapshot from the last connect flow.
            return (IsTrustedWiredNetwork() && !WasTrustedWiredNetwork());
        }
        private bool InterruptedOnForceUpdateChanged()
        {
            return IsForceUpdatePending();
        }

        private bool InterruptedOnPreLoginStarting()
        {
            return IsForceUpdatePending();
        }
        private bool InterruptedOnSleepModeChanged()
        {
            // Entering sleep while interrupted leads to Disconnecting.
            return IsSleeping();
        }
    }
