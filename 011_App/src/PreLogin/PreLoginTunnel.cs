/*
 * Runs one pre-login VPN connection attempt through the injected service host and reports the
 * result through two events. Start registers this object as the host's callback and picks the
 * protocol from the current profile, falling back to WireGuard. It then fetches the network list
 * and the best network, selects protocol and network, turns on pre-login mode, connects, and waits
 * up to five minutes for a Connected or Error state. The optional evaluator sees "prelogin" as
 * Available on construction, Computing while Start runs, and Available again when Start exits. The
 * chosen network id and auto flag are kept for later queries, and a Connected state callback
 * overwrites the id with the one the host reports.
 */
using NLog;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Vpn;
using System;
using System.Threading.Tasks;
using VpnConnectorContract;
using VpnExtensions;
using VpnService;
using Connectivity = DorlaTor.Core.Connectivity;
using IpcUserProfile = DorlaTor.Core.Ipc.Model.UserProfile;

namespace PreLogin
{
    public class PreLoginTunnel : IVpnSvcCallback, IVpnConnector
    {
        private static readonly Logger _logger = LogManager.GetLogger("PreLoginTunnel");
        /// <summary>
        /// Host that performs every VPN step; Start also registers this instance as its callback
        /// for the duration of one attempt.
        /// </summary>
        private readonly IVpnServiceHost _vpnConnection;
        private readonly IProfileSyncTarget userManager;
        /// <summary>
        /// Optional; when null, every readiness update is skipped through the null-conditional
        /// calls.
        /// </summary>
        private readonly Connectivity.IConnectionDecisionEvaluator _evaluator;

        // Track connection state
        private string _connectedNetworkId;
        /// <summary>
        /// Set from the best-network result in Start and stays false until a network is chosen.
        /// </summary>
        private bool _isAutoLocation;

        // Events for external notification
        public event EventHandler VpnConnectionSucceeded;
        /// <summary>
        /// Raised once per failed Start with TextEventArgs whose Key names the failure:
        /// NetworksNotLoaded, NoBestNetwork, VpnConnectionTimeout, VpnConnectionFailed or
        /// VpnConnectionException.
        /// </summary>
        public event EventHandler VpnConnectionFailed;

        public PreLoginTunnel(IVpnServiceHost vpnConnection, IProfileSyncTarget userManager, Connectivity.IConnectionDecisionEvaluator evaluator = null)
        {
            _vpnConnection = vpnConnection;
            this.userManager = userManager;
            _evaluator = evaluator;
            // Register as available early so the gate knows the tunnel will be needed
            _evaluator?.UpdateProviderState("prelogin", Connectivity.ProviderReadiness.Available);
        }

        /// <summary>
        /// Starts the PreLogin VPN connection in Session 0
        /// </summary>
        public async void Start()
        {
            // Signal Computing at the top, back to Available on every exit path.
            _evaluator?.UpdateProviderState("prelogin", Connectivity.ProviderReadiness.Computing);

            // Every exit from this try, including the early returns, passes through the finally
            // that unregisters the callback and restores Available.
            try
            {
                _logger.Info("Starting PreLogin VPN connection (Session0)");
                // Registered before any awaited call, so OnConnectionStateChanged can record the
                // connected network id while the state wait below is pending.
                _vpnConnection.RegisterCallback(this);

                // Try to get user profile, but don't fail if not found
                var profile = this.userManager.GetCurrentUserProfile();
                // A missing profile and a null protocol both fall back to WireGuard.
                var protocol = profile?.ProtocolType ?? ProtocolType.WireGuard;
                _logger.Info($"Using protocol: {protocol}");

                // Get VPN networks
                var networks = await _vpnConnection.GetVpnNetworksList();
                // A null response and an empty network list are treated the same way.
                if (networks == null || networks.Networks.IsDefaultOrEmpty)
                {
                    _logger.Error("No VPN networks available (should have been loaded in Login state)");
                    VpnConnectionFailed?.Invoke(this, new TextEventArgs() { Key = "NetworksNotLoaded", Value = "No VPN networks available" });
                    return;
                }

                _logger.Info($"{networks.Networks.Length} networks available");

                // Get best network
                (string networkId, bool isAuto) = await _vpnConnection.GetBestNetworkId();

                // A null or empty id ends the attempt before any selection is made, and leaves
                // earlier id and auto values untouched.
                if (string.IsNullOrEmpty(networkId))
                {
                    _logger.Error("No suitable network found");
                    VpnConnectionFailed?.Invoke(this, new TextEventArgs() { Key = "NoBestNetwork", Value = "Best network not found for list of vpn networks" });
                    return;
                }

                // Stored before connecting, so the getters report the chosen network even if the
                // connection later fails.
                _isAutoLocation = isAuto;
                _connectedNetworkId = networkId;

                _logger.Info($"Network selected: {networkId} (auto: {isAuto})");

                // Select protocol
                _logger.Info($"Selecting protocol: {protocol}");
                await _vpnConnection.SelectProtocol(protocol);

                // Set the network
                _logger.Info($"Selecting network: {networkId}");
                await _vpnConnection.SelectNetwork((networkId, isAuto));

                _logger.Info("[PreLogin] Setting PreLogin mode to allow VPN connection");
                await _vpnConnection.SetPreLoginMode(true);

                _logger.Info("Initiating VPN connection...");
                // The call returning does not mean the tunnel is up; the outcome comes only from
                // the state wait below.
                await _vpnConnection.ConnectVpnByUser();

                // WAIT FOR CONNECTION TO COMPLETE WITH TIMEOUT
                var timeout = TimeSpan.FromMinutes(5);
                _logger.Info($"Waiting for VPN connection to complete (timeout: {timeout.TotalMinutes} minutes)...");

                // Create timeout task
                var timeoutTask = Task.Delay(timeout);

                // Wait for either connection complete or timeout
                var connectionTask = _vpnConnection.WhenAnyStateAsync(new[] {
                    VPNConnectionState.Connected,
                    VPNConnectionState.Error });

                // Whichever finishes first wins: the wait for Connected or Error, or the
                // five-minute delay.
                var completedTask = await Task.WhenAny(connectionTask, timeoutTask);

                // On timeout, a terminate is attempted. If it fails, the failure is only logged,
                // so the failure event is still raised.
                if (completedTask == timeoutTask)
                {
                    _logger.Error($"VPN connection timed out after {timeout.TotalMinutes} minutes during PreLogin");

                    // Terminate hung connection
                    try
                    {
                        await _vpnConnection.Terminate("PreLogin connection timeout");
                        _logger.Info("VPN connection terminated due to timeout");
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Failed to terminate VPN connection after timeout");
                    }

                    VpnConnectionFailed?.Invoke(this, new TextEventArgs() { Key = "VpnConnectionTimeout", Value = $"VPN connection timed out after {timeout.TotalMinutes} minutes" });
                    return;
                }

                // The task is already complete here, so awaiting it just yields its state or
                // rethrows its exception into the outer catch.
                var finalState = await connectionTask;

                // Any other final state, such as Error, is reported with Key VpnConnectionFailed.
                if (finalState == VPNConnectionState.Connected)
                {
                    _logger.Info("VPN connection completed successfully");

                    // Notify that connection succeeded
                    VpnConnectionSucceeded?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    _logger.Error($"VPN connection failed, final state: {finalState}");
                    VpnConnectionFailed?.Invoke(this, new TextEventArgs() { Key = "VpnConnectionFailed", Value = $"VPN connection failed with state: {finalState}" });
                }
            }
            catch (Exception ex)
            {
                // Catches failures from any awaited host call, including the state wait, and
                // reports them as VpnConnectionException with the exception message.
                _logger.Error(ex, "Error during VPN connection");
                VpnConnectionFailed?.Invoke(this, new TextEventArgs() { Key = "VpnConnectionException", Value = "VPN connection failed with exception: " + ex.Message }); ;
            }
            finally
            {
                // Unregistering here means no state callbacks reach this instance after Start
                // exits, whether it succeeded or failed.
                _vpnConnection.UnregisterCallback(this);
                // Mark as Available again now that the tunnel attempt has exited.
                _evaluator?.UpdateProviderState("prelogin", Connectivity.ProviderReadiness.Available);
            }
        }

        /// <summary>
        /// Null until Start picks a network; after a Connected callback it holds the id the host
        /// reported.
        /// </summary>
        public string GetConnectedNetworkId() => _connectedNetworkId;
        public bool IsAutoLocation() => _isAutoLocation;

        /// <summary>
        /// Reads the host's current state directly, whether or not Start has run.
        /// </summary>
        public bool IsAlreadyConnected() => _vpnConnection.CurrentConnectionState == VPNConnectionState.Connected;

        #region IVpnSvcCallback Implementation

        /// <summary>
        /// Errors get no handling here; in Start, a failure surfaces through the awaited Error
        /// state or the timeout.
        /// </summary>
        public void OnConnectionError(ConnectionErrorType errorType)
        {
        }

        /// <summary>
        /// Only a Connected state changes anything: the reported network id replaces the one chosen
        /// in Start.
        /// </summary>
        public void OnConnectionStateChanged(VpnConnectionInfo state)
        {
            _logger.Info($"VPN state changed to: {state.ConnectionState}");
            
            if (state.ConnectionState == VPNConnectionState.Connected)
            {
                _connectedNetworkId = state.NetworkId;
                _logger.Info($"VPN connected to network: {_connectedNetworkId}");
            }
        }

        public void OnVpnNetworksChanged(OnVpnNetworksChangedArgs args)
        {
            // Ignore network changes during preLogin
        }

        public void OnDeferredVpnNetworkRemoval(OnDeferredVpnNetworkRemovalArgs args)
        {
            // Ignore deferred removal during preLogin
        }

        #endregion
    }

}
