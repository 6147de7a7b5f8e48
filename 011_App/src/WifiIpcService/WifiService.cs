/*
 * Watches the Wi-Fi adapter's status and, when automatic Wi-Fi security or always-on is enabled,
 * looks for a connected access point that is both untrusted and insecure. A hit sets
 * checkConnectedWifi, fires the one-shot check timer and launches the UI with a protection start
 * reason. The same happens when the adapter reports Connected but no connected access point can be
 * found. The timer callback acts only while the user is logged in. It probes reachability and
 * starts a VPN connection if the VPN is disconnected, retrying every 3 seconds while the probe
 * fails or the VPN is mid-transition. A change to loggedIn also fires the timer. The class also
 * exposes the trusted-SSID and notification settings over IPC.
 */
using MagicOnion;
using MagicOnion.Server;
using NLog;
using Newtonsoft.Json;
using DorlaTor.Core;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.WebApiInterface;
using SimpleWifi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DorlaTor.Service;
using VpnStatus;

namespace WifiIpcService
{
    public class WifiService : ServiceBase<IWifiSvc>, IWifiSvc, IWifiMonitor
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Last Wi-Fi status seen. Events carrying the same status are ignored, and scans run only
        /// while it is Connected.
        /// </summary>
        private WifiStatus wifiStatus;
        /// <summary>
        /// This instance also serves as the lock that serializes security scans.
        /// </summary>
        private readonly Wifi wifi;

        /// <summary>
        /// Backing delegate for ConnectionStatusChanged, invoked with true only when the new status
        /// is Connected.
        /// </summary>
        private Action<bool> ConnectionStatusChangedActions;

        /// <summary>
        /// Every Change call uses period -1, so the timer fires at most once per scheduling.
        /// </summary>
        private Timer wifiCheckTimer;
        private IVpnConnectionService sdpProxy_;

        /// <summary>
        /// Set by a scan that found an insecure or unidentifiable network and cleared when Wi-Fi
        /// leaves Connected. It is volatile because the timer callback reads it on a thread-pool
        /// thread.
        /// </summary>
        private volatile bool checkConnectedWifi;

        private LoginStatus currentLoginStatus;

        /// <summary>
        /// A missing setting counts as disabled.
        /// </summary>
        public bool IsAlwaysOnEnabled => ServiceSettings.Instance.AlwaysOnEnabled ?? false;

        public event Action<bool> ConnectionStatusChanged
        {
            add => ConnectionStatusChangedActions += value;
            remove => ConnectionStatusChangedActions -= value;
        }

        public bool WiFiStatus => wifiStatus == WifiStatus.Connected;

        public WifiService(IVpnConnectionService sdpProxy, Messenger messenger) : base()
        {
            wifi = new Wifi();
            wifiStatus = wifi.ConnectionStatus;
            wifi.ConnectionStatusChanged += OnConnectionStatusChanged;
            // Removing before adding keeps the handler from being attached twice to the same
            // messenger.
            messenger.LoginStatusChanged -= OnLoginStatusChanged;
            messenger.LoginStatusChanged += OnLoginStatusChanged;

            wifiCheckTimer = new Timer(WifiCheckTimerCallback);
            // Due time -1 is infinite, so the timer starts disabled until a login or a scan
            // schedules it.
            wifiCheckTimer.Change(-1, -1);

            // Assigned before the initial scan, because that scan can start the timer whose
            // callback reads this proxy. The scan runs only when auto security or always-on is
            // enabled, and it is not awaited.
            sdpProxy_ = sdpProxy;
            //GET CURRENT CONNECTED AP
            if (ServiceSettings.Instance.AutoWifiSecEnabled || IsAlwaysOnEnabled)
                CheckWifiSecurityAsync();
        }

        private void OnLoginStatusChanged(LoginState loginState)
        {
            currentLoginStatus = loginState.Status;
            // Logging in fires the check at once, so a pending insecure-network flag is acted on.
            // Other states leave the timer unchanged.
            if (currentLoginStatus == LoginStatus.loggedIn)
                wifiCheckTimer.Change(0, -1);
        }

        private void WifiCheckTimerCallback(object state)
        {
            try
            {
                if (currentLoginStatus != LoginStatus.loggedIn)
                    return;

                WebApi webApiClient = WebApi.NewSmbWebApiClient();
                var isReachable = webApiClient.CanAccessProbeUri();

                if (checkConnectedWifi)
                {
                    // Example: if the probe fails or the VPN is connecting or disconnecting, the
                    // check runs again in 3 s. If the probe succeeds and the VPN is disconnected,
                    // a connect starts. If the VPN is connected, nothing is rescheduled.
                    if (!isReachable || IsProtecting())
                    {
                        wifiCheckTimer.Change(3000, -1);
                    }
                    else if (!IsProtectingOnInsecureWifi())
                    {
                        InitiateConnect();
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches all 'unexpected' exceptions!
                Log.Error(ex, "Unexpected exception while checking connected AP");
            }
        }

        private void InitiateConnect()
        {
            // Connects only from disconnected, so a repeated tick cannot start a second connect.
            if (sdpProxy_.ConnectionState != ConnectionStates.disconnected)
            {
                return;
            }
            Log.Info($"Initiating connect due to the Auto Wifi Security.");
            sdpProxy_.ConnectVpnToBestNetwork();
        }

        private bool IsProtecting()
        { return sdpProxy_.ConnectionState == ConnectionStates.connecting || sdpProxy_.ConnectionState == ConnectionStates.disconnecting; }
        private bool IsProtectingOnInsecureWifi()
        { return sdpProxy_.ConnectionState == ConnectionStates.connected; }

        private void OnConnectionStatusChanged(object sender, WifiStatusEventArgs args)
        {
            // Duplicate statuses are dropped, so subscribers and scans react once per real change.
            if (args.NewStatus == wifiStatus)
            {
                return;
            }

            Log.Trace(
                $"Current WiFi connection satus: {wifiStatus}, new status: {args.NewStatus}. {GetInternetConnectionTraceInfo()}"
            );

            wifiStatus = args.NewStatus;

            // Subscribers are told about the change before the settings check, so they hear it
            // even when auto security is off.
            ConnectionStatusChangedActions?.Invoke(
                args.NewStatus == WifiStatus.Connected
            );

            if (!ServiceSettings.Instance.AutoWifiSecEnabled && !IsAlwaysOnEnabled)
            {
                return;
            }

            // A new Connected status triggers a fresh scan. Any other status clears the flag, so
            // later timer ticks do not connect.
            if (wifiStatus == WifiStatus.Connected)
            {
                CheckWifiSecurityAsync();
            }
            else
            {
                checkConnectedWifi = false;
            }
        }

        public Task CheckWifiSecurityAsync()
        {
            return Task.Factory.StartNew(() =>
             {
                 try
                 {
                     // Scans from the constructor and from status events can overlap, so they take
                     // the lock. The status is checked again inside it because it may have changed
                     // since the task was queued.
                     lock (wifi)
                     {
                         if (wifiStatus != WifiStatus.Connected)
                         {
                             return;
                         }

                         List<AccessPoint> accessPoints = new List<AccessPoint>();
                         try
                         {
                             // If fetching fails, the list stays empty, a warning is logged and
                             // the UI is launched with the protection-off reason.
                             accessPoints = wifi.GetAccessPoints();
                         }
                         catch
                         {
                             //! This is needed because sometimes we fail to fetch access points even if there are some
                             if (accessPoints.Count == 0)
                             {
                                 Log.Warn("Failed to detect access points.");
                                 ProcessExtensions.StartProcessAsCurrentUser("Zenrora.UI.exe", AppStartReasonCmdArg.Compose(AppStartReasons.TrustedWifiProtectionTurnOff), DorlaTorProcess.ExeDir, true);
                             }
                         }
                         // The lambda form lets NLog skip the JSON serialization unless trace
                         // logging is enabled.
                         Log.Trace(() => $"Found access points: {JsonConvert.SerializeObject(accessPoints.Select(ap => new { ap.Name, ap.IsConnected, ap.IsSecure, ap.HasProfile }))}");
                         AccessPoint connectedAp = accessPoints.FirstOrDefault(ap => IsInsecure(ap));
                         // Example: the adapter says Connected but the list has no IsConnected
                         // entry, as after a failed fetch. This gives true, and the network is
                         // treated as insecure. A connected access point that is trusted or secure
                         // makes both values false, so nothing happens.
                         bool noConnectedAp = connectedAp == null && !accessPoints.Any(ap => ap.IsConnected) && wifi.ConnectionStatus == WifiStatus.Connected;

                         if (noConnectedAp)
                         {
                             Log.Warn("Failed to detect connected access point, going to assume it is insecure.");
                         }
                         else if (connectedAp != null)
                         {
                             Log.Info("Insecure Wifi connection detected: " + connectedAp.Name);
                         }

                         if (connectedAp != null || noConnectedAp)
                         {
                             // The flag is set before the timer fires at once, so the callback
                             // sees it on this tick.
                             checkConnectedWifi = true;
                             wifiCheckTimer.Change(0, -1);
                             ProcessExtensions.StartProcessAsCurrentUser("Zenrora.UI.exe", AppStartReasonCmdArg.Compose(AppStartReasons.TrustedWifiProtectionTurnOff), DorlaTorProcess.ExeDir, true);
                         }
                     }
                 }
                 catch (Exception ex)
                 {
                     // Errors are logged and swallowed, so the returned task still completes
                     // normally.
                     Log.Error(ex);
                 }
             }, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default
            );
        }

        /// <summary>
        /// Static check that uses a fresh Wifi instance without the lock. It reports any connected
        /// access point missing from the trusted list, whatever its security.
        /// </summary>
        public static bool HasUntrustedAccessPoint()
        {
            List<AccessPoint> accessPoints = new List<AccessPoint>();
            try
            {
                accessPoints = new Wifi().GetAccessPoints();
            }
            catch
            {
                //! This is needed because sometimes we fail to fetch access points even if there are some
                if (accessPoints.Count == 0)
                {
                    Log.Warn("Failed to detect access points.");
                    ProcessExtensions.StartProcessAsCurrentUser("Zenrora.UI.exe", AppStartReasonCmdArg.Compose(AppStartReasons.TrustedWifiProtectionTurnOff), DorlaTorProcess.ExeDir, true);
                }
            }
            return accessPoints.Any(ap => IsUntrusted(ap));
        }

        private static bool IsUntrusted(AccessPoint ap)
        {
            // The trusted list counts only when TrustedSsidsEnabled is set, and the SSID match
            // ignores case.
            bool isTrusted = ServiceSettings.Instance.TrustedSsidsEnabled &&
                ServiceSettings.Instance.TrustedSsids.Contains(ap.Name, StringComparer.OrdinalIgnoreCase);
            return ap.IsConnected
                && !isTrusted;
        }

        private bool IsInsecure(AccessPoint ap)
        {
            bool isTrusted = ServiceSettings.Instance.TrustedSsidsEnabled &&
                ServiceSettings.Instance.TrustedSsids.Contains(ap.Name, StringComparer.OrdinalIgnoreCase);
            // Insecure means connected and untrusted, plus at least one of these: not secure, the
            // machine-level environment variable equals "true" ignoring case, or the default
            // authentication is open or shared-key.
            return ap.IsConnected
                && !isTrusted
                && (!ap.IsSecure
                    || "true".Equals(Environment.GetEnvironmentVariable("svpn_force_insecure_wifi", EnvironmentVariableTarget.Machine), StringComparison.OrdinalIgnoreCase)
                    || ap.Network.dot11DefaultAuthAlgorithm == SimpleWifi.Win32.Interop.Dot11AuthAlgorithm.IEEE80211_Open
                    || ap.Network.dot11DefaultAuthAlgorithm == SimpleWifi.Win32.Interop.Dot11AuthAlgorithm.IEEE80211_SharedKey);
        }

        public UnaryResult<bool> IsTrustedSsidsEnabled()
        {
            return UnaryResult(ServiceSettings.Instance.TrustedSsidsEnabled);
        }
        public UnaryResult<bool> CheckWifiNotificationsEnabled()
        {
            return UnaryResult(ServiceSettings.Instance.AutoWifiSecEnabled);
        }

        public UnaryResult<string[]> GetTrustedSsids()
        {
            return UnaryResult(ServiceSettings.Instance.TrustedSsids);
        }

        private static string GetInternetConnectionTraceInfo()
        {
            try
            {
                // The profile is null when no internet connection exists, and the null-conditional
                // reads then give empty fields. The catch returns text so this trace helper never
                // throws.
                var inetProfile = Windows.Networking.Connectivity.NetworkInformation.GetInternetConnectionProfile();
                var isWan = inetProfile?.IsWwanConnectionProfile;
                var isLan = inetProfile?.IsWlanConnectionProfile;
                var connectivityLevel = inetProfile?.GetNetworkConnectivityLevel();

                return $" InternetConnectionProfile {{avail: {inetProfile != null}, isWan:{isWan}, isLan:{isLan}, connectivityLvl:{connectivityLevel} }}";
            }
            catch (Exception e)
            {
                return "Unexpected exception in GetInternetConnectionTraceInfo. " + e;
            }
        }
    }
}
