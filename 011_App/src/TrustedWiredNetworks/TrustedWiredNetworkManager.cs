/*
 * Forwards a trusted-server manager's events to this class's own events and to the UI callback,
 * and answers whether the wired network is trusted or connected. The constructor subscribes to the
 * manager's connection-requested, disconnection-requested and Enable events, then logs the
 * trusted-network settings. Each handler raises the matching event on this class first, then
 * reaches the UI only when a callback instance is attached. Trust and connection queries read the
 * manager's current flags.
 */
using System;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Resources;
using DorlaTor.Core.SwgAlwaysOn;
using DorlaTor.Service;

namespace TrustedWiredNetworks
{
    public class TrustedWiredNetworkManager : DeviceInfo
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public event TrustedStateChangedHandler TrustedStateChanged;

        public delegate void TrustedStateChangedHandler(bool disabledBecauseInTrusted);

        private TrustedServerManager _trustedServerManager;
        
        private readonly CallbackHolder<ISvcToUiCallbacks> _uiCallbacksHolder;

        /// <summary>
        /// Yields null when either the holder or its instance is null, so every UI call below uses
        /// ?. and is skipped when no UI is attached.
        /// </summary>
        private ISvcToUiCallbacks GetUiCallbacks() => _uiCallbacksHolder?.Instance;

        private readonly IVpnClient _vpnClient;
        
        private readonly UserConfigManager _userConfigManager;

        public event EventHandler TrustedConnected;

        public event EventHandler TrustedDisconnected;

        public TrustedWiredNetworkManager(TrustedServerManager trustedServerManager, CallbackHolder<ISvcToUiCallbacks> uiCallbacksHolder, IVpnClient vpnClient, UserConfigManager userConfigManager)
        {
            Log.Info("Trusted wired networks initialization started");
            _trustedServerManager = trustedServerManager;
            _uiCallbacksHolder = uiCallbacksHolder;
            _vpnClient = vpnClient;
            _userConfigManager = userConfigManager;
            // Events are forwarded from construction onward. All three handlers receive a bool,
            // but only OnTrustedStateChanged uses it.
            _trustedServerManager.TrustedConnectionRequested += OnTrustedConnected;
            _trustedServerManager.TrustedDisconnectionRequested += OnTrustedDisconnected;
            _trustedServerManager.Enable += OnTrustedStateChanged;
            Log.Info("Trusted wired networks initialization finished");
            LogTrustedNetworkSettings();
        }

        /// <summary>
        /// Diagnostic only. It logs the enabled flag, then stops with a warning if the settings or
        /// the definition array is null; otherwise it logs the count and each definition's
        /// ToString().
        /// </summary>
        public void LogTrustedNetworkSettings()
        {
            // The ?. prints an empty value when Instance is null; the check below then warns and
            // returns.
            Log.Info($"TrustedWiredNetworksEnabled: {ServiceSettings.Instance?.TrustedWiredNetworksEnabled}");

            if (ServiceSettings.Instance == null)
            {
                Log.Warn("ServiceSettings.Instance is null");
                return;
            }

            if (ServiceSettings.Instance.TrustedWiredNetworks == null)
            {
                Log.Warn("ServiceSettings.Instance.TrustedWiredNetworks is null");
                return;
            }

            Log.Info($"Service settings contain {ServiceSettings.Instance.TrustedWiredNetworks.Length} trusted network definitions");

            foreach (var definition in ServiceSettings.Instance.TrustedWiredNetworks)
            {
                Log.Info("TrustedWiredNetworkDefinition: " + definition.ToString());
            }
        }

        /// <summary>
        /// Reported straight from the manager's IsEnabled flag; no settings are compared here.
        /// </summary>
        public bool IsWiredNetworkTrusted()
        {
            return _trustedServerManager.IsEnabled;
        }

        public bool IsWiredNetworkConnected()
        {
            return _trustedServerManager.IsConnected;
        }

        private void OnTrustedConnected(object sender, bool state)
        {
            // Subscribers are notified before the log line and the UI calls. The state argument is
            // ignored.
            TrustedConnected?.Invoke(sender, EventArgs.Empty);
            Log.Info("Trusted network connected");
            
            GetUiCallbacks()?.OnNotificationToUser(NotificationResourceHelper.CreateUserNotification(
                NotificationMode.OnlyInfo,
                NotificationTitleKeys.notification_SwgTrustedTitle,
                NotificationMessageKeys.notification_SwgTrustedMessage));
            // GetUiCallbacks() is called again here, so this call is skipped if the UI detached
            // after the notification.
            GetUiCallbacks()?.OnTrustedNetworkConnectionChanged(true);
        }
        
        private void OnTrustedStateChanged(object sender, bool state)
        {
            // The Enable event's bool is passed through unchanged as disabledBecauseInTrusted.
            TrustedStateChanged?.Invoke(state);
            // The SWG flag is read from the VPN client when the event fires, not taken from the
            // state argument.
            GetUiCallbacks()?.OnSwgEnabledChanged(new SwgStateAndError { Enabled = _vpnClient.IsSwgEnabled, IsError = Troubleshooting.OnpForceSwgError() });
        }

        private void OnTrustedDisconnected(object sender, bool state)
        {
            TrustedDisconnected?.Invoke(sender, EventArgs.Empty);
            // Unlike the connect path, no user notification or log line is produced.
            GetUiCallbacks()?.OnTrustedNetworkConnectionChanged(false);
        }
    }
}
