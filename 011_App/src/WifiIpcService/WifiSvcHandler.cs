/*
 * Answers the UI process's Wi-Fi calls over IPC and owns at most one WifiListener, creating it or
 * disposing it as the enabled setting changes. The constructor registers this instance with the
 * call invoker, so IPC calls for IWifiSvc are handled here. VPN session callbacks record whether
 * the VPN is up and pass that to the listener. A listener created later starts from the recorded
 * value. The listener calls back through RaiseConnectRequired and RaiseDisconnectRequired, which
 * fire the two public events to whoever subscribed.
 */
using System;
using System.Threading.Tasks;
using App.Ipc;
using NLog;
using DorlaTor.Agent.Analytics;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.Service;
using SessionEvents;
using SettingsStorage;
using WifiSecurityMonitor;

namespace WifiIpcService
{
    public class WifiSvcHandler : IWifiSvc, ISessionListener
    {
        private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        private readonly IHolder<ISvcToUiCallbacks> _uiCallback;
        private readonly IWifiScannerSvc _wifiScannerSvc;
        private readonly YarkonEventReporter _reportingEventsLogSvc;
        /// <summary>
        /// Null while disabled or after a failed creation; it is created and disposed only inside
        /// the lock.
        /// </summary>
        private WifiListener _wifiMonitor;
        private readonly object _wifiListenerLockObj;
        private bool _isWifiListenerEnabled;
        /// <summary>
        /// Kept so a listener created after the session has started still gets the right
        /// auto-security state.
        /// </summary>
        private bool _isVpnConnected;

        public event EventHandler<EventArgs> OnConnectRequired;
        public event EventHandler<EventArgs> OnDisconnectRequired;

        public WifiSvcHandler(IServerCallInvoker callInvoker, IHolder<ISvcToUiCallbacks> uiCallback,
            IWifiScannerSvc wifiScannerSvc, YarkonEventReporter reportingEventsLogSvc)
        {
            // This class communicates with the UI process (DorlaTor)
            _wifiListenerLockObj = new object();
            _uiCallback = uiCallback;
            _wifiScannerSvc = wifiScannerSvc;
            _reportingEventsLogSvc = reportingEventsLogSvc;
            // All fields are assigned before registration, so any call dispatched to this instance
            // finds them set.
            callInvoker.RegisterCallHandler(typeof(IWifiSvc), this);
        }

        public bool GetEnabled()
        {
            return _isWifiListenerEnabled;
        }

        public void SetEnabled(bool value)
        {
            // Repeated calls with the same value do nothing; for example, SetEnabled(true) twice
            // builds only one listener.
            if (_isWifiListenerEnabled == value) return;

            _isWifiListenerEnabled = value;
            if (value)
                EnableWifiListener();
            else
                DisableWifiListener();
        }

        private void EnableWifiListener()
        {
            lock (_wifiListenerLockObj)
            {
                // A second guard inside the lock, so a listener that is already present is not
                // replaced.
                if (_wifiMonitor != null)
                {
                    _logger.Info("Wifi listener already enabled, skipping");
                    return;
                }

                try
                {
                    _wifiMonitor =
                        new WifiListener(this,
                            _uiCallback, _wifiScannerSvc,
                            _reportingEventsLogSvc);
                    // A fresh listener starts with auto security off, so passing true here starts
                    // a security check at once.
                    _wifiMonitor.SetAutoWifiSecurity(_isVpnConnected);
                }
                catch (Exception e)
                {
                    // The enabled flag stays true after this, so a further SetEnabled(true) is
                    // stopped by the early return.
                    _logger.Error(e, "Wifi listener creation failed");
                }
            }
        }

        private void DisableWifiListener()
        {
            lock (_wifiListenerLockObj)
            {
                // Disposing detaches the listener from scanner status events; clearing the field
                // lets the next enable build a new one.
                _wifiMonitor?.Dispose();
                _wifiMonitor = null;
            }
        }

        public Task<bool> IsTrustedSsidsEnabled()
        {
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

        public Task RunWifiSecurityCheck()
        {
            // With no listener, this completes at once and no check runs.
            return _wifiMonitor?.RunSecurityCheckAsync() ?? Task.CompletedTask;
        }

        Task ISessionListener.OnSessionStarting(SettingsStore state)
        {
            return Task.CompletedTask;
        }

        Task ISessionListener.OnSessionStarted(SettingsStore state)
        {
            // The flag is set even when no listener exists, so one created later picks it up.
            _isVpnConnected = true;
            if (_wifiMonitor != null)
                _wifiMonitor.SetAutoWifiSecurity(true);
            return Task.CompletedTask;
        }

        void ISessionListener.OnSessionEnded(SettingsStore state)
        {
            _isVpnConnected = false;
            // Turning auto security off starts no check; it only changes what the next insecure
            // result triggers.
            if (_wifiMonitor != null)
                _wifiMonitor.SetAutoWifiSecurity(false);
        }
        
        /// <summary>
        /// Called by the listener when an insecure connection is confirmed and a VPN session is
        /// running.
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
