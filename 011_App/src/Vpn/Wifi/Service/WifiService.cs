/*
 * Starts and stops a Wi-Fi listener based on three things: an enabled flag, Windows app capability
 * access for "wiFiControl", and VPN session state. The constructor registers the instance to
 * handle IWifiSvc calls and starts a background loop that rechecks capability access every ten
 * seconds. Both that loop and SetEnabled(true) feed CheckWifiApiAvailability, which creates the
 * listener when access is Allowed and otherwise removes it and asks the UI to prompt the user.
 * Session start and end callbacks record whether the VPN is active and pass that to any live
 * listener. The setting queries read ServiceSettings.Instance rather than the in-memory flag.
 */
using System;
using System.Threading.Tasks;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.Service;
using IWifiApiAvailability = Windows.Security.Authorization.AppCapabilityAccess.AppCapability;

namespace Vpn.Wifi.Service
{
    public class WifiService : IWifiSvc,
        ISessionListener
    {
        static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        readonly CallbackHolder<ISvcToUiCallbacks> _uiCallbacks;
        readonly IWifiScannerSvc _wifiScanner;
        readonly IEventReporter _dnsFilterAvailability;
        /// <summary>
        /// Null whenever no listener exists; it is only assigned and cleared while holding
        /// _listenerLock.
        /// </summary>
        WifiListener _wifiListener;

        object _listenerLock = new object();
        /// <summary>
        /// Starts false, so nothing is listened to until SetEnabled(true) is called.
        /// </summary>
        bool _trustedSsidsEnabled;
        /// <summary>
        /// Last VPN state reported by the session callbacks; a newly created listener starts with
        /// it.
        /// </summary>
        bool _vpnActive;

        public event EventHandler<EventArgs> OnConnectRequired;
        public event EventHandler<EventArgs> OnDisconnectRequired;

        public WifiService(IServerCallInvoker invoker, CallbackHolder<ISvcToUiCallbacks> uiCallbacks, IWifiScannerSvc scannerSvc, IEventReporter dfa)
        {
            _uiCallbacks = uiCallbacks;
            _wifiScanner = scannerSvc;
            _dnsFilterAvailability = dfa;

            invoker.RegisterCallHandler(typeof(IWifiSvc), this);

            // The loop never ends, and its Task is not awaited.
            Task.Run(WifiApiAvailabilityCheckTask);
        }

        public bool GetEnabled()
        {
            return _trustedSsidsEnabled;
        }

        public void SetEnabled(bool value)
        {
            // Passing the current value returns early, so a second SetEnabled(true) neither
            // rechecks access nor prompts the UI again.
            if (_trustedSsidsEnabled == value)
                return;

            _trustedSsidsEnabled = value;

            // Enabling checks access at once instead of waiting up to ten seconds for the polling
            // loop; disabling disposes the listener without any check.
            if (value)
                CheckWifiApiAvailability(IWifiApiAvailability.Create("wiFiControl").CheckAccess());
            else
                DisableWifiListener();
        }

        private void CheckWifiApiAvailability(Windows.Security.Authorization.AppCapabilityAccess.AppCapabilityAccessStatus availability)
        {
            _logger.Info($"Wifi API availability: {availability}");

            // The polling loop calls this regardless of the flag, so this guard stops a capability
            // change from starting a listener while the feature is off.
            if (!GetEnabled())
            {
                _logger.Info("Wifi API is not necessary, skipping");
                return;
            }

            if (availability == Windows.Security.Authorization.AppCapabilityAccess.AppCapabilityAccessStatus.Allowed)
            {
                _logger.Info("Wifi API is available, starting wifi listener");
                EnableWifiListener();
            }
            else
            {
                // Any running listener is removed first, so access moving from Allowed to another
                // status tears it down within one poll.
                DisableWifiListener();
                _logger.Info("Requesting settings change from user...");
                // If Wait() returns null, the prompt is skipped.
                _uiCallbacks.Wait()?.OnLocationAccessRequired();
            }
        }

        private async Task WifiApiAvailabilityCheckTask()
        {
            // Starts as null, so the first poll always differs and triggers a check; after that,
            // only a change in status does.
            Windows.Security.Authorization.AppCapabilityAccess.AppCapabilityAccessStatus? previousStatus = null;

            while (true)
            {
                await Task.Delay(10000);

                var availability = IWifiApiAvailability.Create("wiFiControl").CheckAccess();
                // An unchanged status skips the check, so the UI is prompted once per change
                // rather than every ten seconds.
                if (previousStatus == availability)
                    continue;

                previousStatus = availability;
                CheckWifiApiAvailability(availability);
            }
        }

        private void EnableWifiListener()
        {
            lock (_listenerLock)
            {
                // When the poll or SetEnabled enables again while a listener exists, no second
                // listener is created.
                if (_wifiListener != null)
                {
                    _logger.Info("Wifi listener already enabled, skipping");
                    return;
                }

                try
                {
                    _wifiListener = new WifiListener(this, _uiCallbacks, _wifiScanner, _dnsFilterAvailability);
                    // The listener starts with the VPN state known at this moment; later changes
                    // arrive through OnVpnStatusChanged.
                    _wifiListener.Enable(IsVpnActive());
                }
                catch (Exception e)
                {
                    // If the constructor throws, _wifiListener stays null and a later call can try
                    // again; if Enable throws, the created listener stays assigned.
                    _logger.Info(e, "Wifi listener creation failed");
                }
            }
        }

        private void DisableWifiListener()
        {
            lock (_listenerLock)
            {
                _wifiListener?.Dispose();
                _wifiListener = null;
            }
        }

        bool IsVpnActive() => _vpnActive;

        private void OnVpnStatusChanged(bool active)
        {
            // The state is recorded even when no listener exists, so a listener created later
            // starts with it.
            _vpnActive = active;

            if (_wifiListener != null)
                _wifiListener.Enable(active);
        }

        public Task<bool> IsTrustedSsidsEnabled()
        {
            // This reads ServiceSettings.Instance, not _trustedSsidsEnabled, so the answer can
            // differ from GetEnabled().
            return Task.FromResult(ServiceSettings.Instance.TrustedSsidsEnabled);
        }

        public Task<bool> CheckWifiNotificationsEnabled()
        {
            return Task.FromResult(ServiceSettings.Instance.AutoWifiSecurityEnabled);
        }

        public Task<string[]> GetTrustedSsids()
        {
            return Task.FromResult(ServiceSettings.Instance.TrustedSsids);
        }

        public Task FlushScanResults()
        {
            // With no listener, the returned task is already complete.
            return _wifiListener?.ForceUpdateTrustedSsids() ?? Task.CompletedTask;
        }

        /// <summary>
        /// Only session start and session end change the recorded VPN state.
        /// </summary>
        void ISessionListener.OnSessionStarting(SessionEventArgs session)
        {

        }

        void ISessionListener.OnSessionStarted(SessionEventArgs session)
        {
            OnVpnStatusChanged(true);
        }

        void ISessionListener.OnSessionEnded(SessionEventArgs session)
        {
            OnVpnStatusChanged(false);
        }

        /// <summary>
        /// Internal, so this can be raised from the same assembly but not through IWifiSvc; with no
        /// subscribers, nothing happens.
        /// </summary>
        internal void RaiseConnectRequired()
        {
            OnConnectRequired?.Invoke(this, new EventArgs());
        }

        internal void RaiseDisconnectRequired()
        {
            OnDisconnectRequired?.Invoke(this, new EventArgs());
        }
    }
}
