/*
 * Watches the Wi-Fi connection status and decides whether the connected access point is insecure.
 * When it is, the monitor either starts the VPN or asks the UI for sign-in. A scanner status
 * change updates the cached status, raises SecureStateChanged and, on Connected, queues
 * RunSecurityCheck on the thread pool. The check runs under a lock, scans access points, reports
 * start, verdict and end events, and on an insecure verdict sets _insecureWifiDetected and fires
 * the one-shot probe timer. The timer polls a probe URI every 3 s until it is reachable, then
 * acts. Leaving Connected clears the flag, which ends the polling on its next tick.
 */
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Networking.Connectivity;
using DorlaTor.Core.EventReporters;
using DorlaTor.Core.Ipc.Model.Wifi;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Service;
using Action = System.Action;

namespace WifiSecurity
{
    public class WifiSecurityMonitor : IDisposable
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private VpnService _vpnService;
        private WifiStatus _wifiStatus;
        /// <summary>
        /// Serializes RunSecurityCheck, so checks queued by status changes and by
        /// SetAutoSecurityEnabled run one at a time.
        /// </summary>
        private readonly object _checkLock = new object();
        internal bool IsAutoSecurityEnabled() => _autoSecurityEnabled;

        /// <summary>
        /// Only a change from off to on starts a check; setting the same value or disabling does
        /// nothing further.
        /// </summary>
        internal void SetAutoSecurityEnabled(bool enabled)
        {
            if (_autoSecurityEnabled != enabled)
            {
                _autoSecurityEnabled = enabled;
                if (enabled) StartSecurityCheck();
            }
        }
        public event Action<bool> SecureStateChanged;

        /// <summary>
        /// Every Change call passes -1 as the period, so each arm schedules a single callback.
        /// </summary>
        private Timer _probeTimer;
        private readonly CallbackHolder<ISvcToUiCallbacks> _uiCallbacksHolder;
        private readonly IWifiScannerSvc _wifiScanner;
        private readonly HostNetworkInfo _hostNetworkInfo;
        /// <summary>
        /// Marked volatile because the check task and the status handler write it while the timer
        /// thread reads it.
        /// </summary>
        private volatile bool _insecureWifiDetected;
        private bool _autoSecurityEnabled;

        public WifiSecurityMonitor(VpnService vpnService, CallbackHolder<ISvcToUiCallbacks> uiCallbacksHolder, IWifiScannerSvc wifiScanner, HostNetworkInfo hostNetworkInfo)
        {
            _vpnService = vpnService;
            _wifiScanner = wifiScanner;
            _hostNetworkInfo = hostNetworkInfo;
            // Seeds the status without starting a check, even when the scanner already reports
            // Connected.
            _wifiStatus = _wifiScanner.CurrentWifiStatus;
            _wifiScanner.ConnectionStatusChanged += OnWifiConnectionStatusChanged;

            _probeTimer = new Timer(OnProbeTimer);
            // Created disarmed; only RunSecurityCheck and the retry below schedule it.
            _probeTimer.Change(-1, -1);
            _uiCallbacksHolder = uiCallbacksHolder;
        }
        /// <summary>
        /// When the flag is set and the probe is unreachable, it re-arms for 3000 ms. When the flag
        /// is clear, it stops. When the flag is set and the probe is reachable, it acts once.
        /// Example: the probe fails at 0 s and 3 s and succeeds at 6 s, so HandleInsecureWifi runs
        /// at 6 s.
        /// </summary>
        private void OnProbeTimer(object state)
        {
            try
            {
                // A new API client is created on every tick.
                var canAccessProbe = WebApi.NewSmbWebApiClient().CanAccessProbeUri();
                if (_insecureWifiDetected && !canAccessProbe)
                {
                    _probeTimer.Change(3000, -1);
                    return;
                }
                else if (!_insecureWifiDetected)
                {
                    return;
                }
                HandleInsecureWifi();
            }
            catch (Exception ex)
            {
                // No re-arm happens after an exception, so polling stops until the next check
                // fires the timer again.
                Log.Error(ex, "Unexpected exception while checking connected AP");
            }
        }
        private void HandleInsecureWifi()
        {
            // With auto security on, the VPN connects; otherwise the UI is asked to sign in, which
            // is skipped when no UI is attached.
            if (IsAutoSecurityEnabled())
            {
                Log.Info("Initiating connect due to the Auto Wifi Security.");
                _vpnService.Connect();
            }
            else
            {
                _uiCallbacksHolder.Instance?.OnAutoWifiSecuritySignInRequired();
            }
        }

        private void OnWifiConnectionStatusChanged(object sender, WifiStatusEventArgs args)
        {
            // Repeated reports of the same status are dropped, so SecureStateChanged fires only on
            // a real change.
            if (args.NewStatus == _wifiStatus)
            {
                return;
            }
            Log.Trace(string.Format("Current WiFi connection status: {0}, new status: {1}. {2}", _wifiStatus, args.NewStatus, GetInternetConnectionTraceInfo()));
            var previousStatus = _wifiStatus;
            _wifiStatus = args.NewStatus;
            // Passes true for Connected regardless of the security verdict.
            SecureStateChanged?.Invoke(args.NewStatus == WifiStatus.Connected);

            if (_wifiStatus == WifiStatus.Connected)
            {
                StartSecurityCheck();
                return;
            }
            // Clearing this makes any pending probe tick return without acting.
            _insecureWifiDetected = false;
            // Only the Connected to NotConnected transition resets the VPN flag; moves to other
            // statuses do not.
            if (previousStatus == WifiStatus.Connected && _wifiStatus == WifiStatus.NotConnected)
            {
                Log.Info("WiFi disconnected, notifying VPN service to reset UnsecureWifi flag");
                _vpnService.ResetUnsecureWifi();
            }
        }

        /// <summary>
        /// Returns the queued task; the callers in this class ignore it.
        /// </summary>
        public Task StartSecurityCheck() => 
            Task.Factory.StartNew(new Action(RunSecurityCheck), 
                CancellationToken.None, 
                TaskCreationOptions.None, 
                TaskScheduler.Default);


        private void RunSecurityCheck()
        {
            // Declared outside the try so the failure event can carry whatever was collected
            // before the error.
            string macAddress = null;
            string bssid = null;
            var currentDateTime = DateTime.UtcNow;

            try
            {
                lock (_checkLock)
                {
                    // Rechecked inside the lock because the status may have changed between
                    // queuing and running.
                    if (_wifiStatus != WifiStatus.Connected)
                    {
                        return;
                    }

                    try
                    {
                        macAddress = _wifiScanner.GetWifiMacAddress();
                    }
                    catch (Exception ex)
                    {
                        // A MAC lookup failure does not stop the check; the events then carry a
                        // null MAC.
                        Log.Warn(ex, "Failed to get WiFi MAC address.");
                    }

                    var accessPoints = new List<WifiAccessPoint>();
                    try
                    {
                        accessPoints = _wifiScanner.GetAccessPoints();
                    }
                    catch (Exception ex)
                    {
                        Log.Warn(ex, "Failed to detect access points.");
                        // A scan failure ends the check without an end or failure event.
                        return;
                    }
                    // The value from GetConnectedSsid is stored in bssid and reported under that
                    // name.
                    bssid = _wifiScanner.GetConnectedSsid();
                    _hostNetworkInfo?.ReportEvent(ReportingEventV2.BuildWifiSecurityCheckStartEvent(currentDateTime, macAddress, bssid));

                    // The generator defers JSON serialization until Trace logging is actually
                    // enabled.
                    Log.Trace(new LogMessageGenerator(() => "Found access points: " + JsonConvert.SerializeObject(accessPoints.Select(ap => new
                    {
                        ap.SSID,
                        ap.IsConnected,
                        ap.IsSecure,
                        ap.HasProfile
                    }))));

                    WifiAccessPoint insecureAccessPoint = accessPoints.FirstOrDefault(IsInsecureWifi);
                    // Example: the scan returns three APs, none marked IsConnected, while the
                    // status is Connected; assumeInsecure becomes true.
                    var assumeInsecure = insecureAccessPoint == null && !accessPoints.Any(ap => ap.IsConnected) && _wifiStatus == WifiStatus.Connected;
                    if (assumeInsecure)
                    {
                        Log.Warn("Failed to detect connected access point, going to assume it is insecure.");
                        _hostNetworkInfo?.ReportEvent(ReportingEventV2.BuildWifiStatusNotSecuredStartSingleEvent(DateTime.UtcNow, macAddress, bssid));
                    }
                    else if (insecureAccessPoint != null)
                    {
                        Log.Info("Insecure Wifi connection detected: " + insecureAccessPoint.SSID);
                        _hostNetworkInfo?.ReportEvent(ReportingEventV2.BuildWifiStatusNotSecuredStartSingleEvent(DateTime.UtcNow, macAddress, bssid));
                    }
                    else if (accessPoints.Any(ap => ap.IsConnected))
                    {
                        Log.Info("Secure Wifi connection detected");
                        _hostNetworkInfo?.ReportEvent(ReportingEventV2.BuildWifiStatusSecuredStartSingleEvent(DateTime.UtcNow, macAddress, bssid));
                    }

                    // Both the detected and the assumed case arm the flag and fire the probe timer
                    // immediately (due time 0).
                    if (insecureAccessPoint != null || assumeInsecure)
                    {
                        _insecureWifiDetected = true;
                        _probeTimer.Change(0, -1);
                    }

                    // Reached only when the scan succeeded and nothing threw.
                    _hostNetworkInfo?.ReportEvent(ReportingEventV2.BuildWifiSecurityCheckEndEvent(DateTime.UtcNow, macAddress, bssid));
                }
            }
            catch(Exception ex)
            {
                // Catches errors outside the inner try blocks, such as GetConnectedSsid or event
                // reporting.
                Log.Error<Exception>(ex);
                _hostNetworkInfo?.ReportEvent(ReportingEventV2.BuildWifiSecurityCheckFailedEvent(
                    DateTime.UtcNow,
                    ErrorExtractor.Get(WifiSecurityCheckError.InternalError),
                    macAddress,
                    bssid));
            }
        }
        /// <summary>
        /// Returns true only when some scanned AP passes IsInsecureWifi, and false when the scan
        /// throws.
        /// </summary>
        public static bool HasAccessPoints(IWifiScannerSvc wifiScanner)
        {
            try
            {
                return wifiScanner.GetAccessPoints().Any(IsInsecureWifi);
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Failed to detect access points.");
                return false;
            }
        }

        /// <summary>
        /// An AP counts only if it is connected and its SSID is not trusted (case-insensitive
        /// match, applied when TrustedSsidsEnabled). It must then be unsecured, use WEP or
        /// SharedKey, or have the machine variable set to "true". Example: a connected secured AP
        /// not using WEP or SharedKey, with an untrusted SSID, gives false unless that variable is
        /// set.
        /// </summary>
        private static bool IsInsecureWifi(WifiAccessPoint accessPoint)
        {
            var isTrusted = ServiceSettings.Instance.TrustedSsidsEnabled && ServiceSettings.Instance.TrustedSsids.Contains(accessPoint.SSID, StringComparer.OrdinalIgnoreCase);
            return accessPoint.IsConnected && !isTrusted && (!accessPoint.IsSecure ||
                                           "true".Equals(Environment.GetEnvironmentVariable("svpn_force_insecure_wifi", EnvironmentVariableTarget.Machine), StringComparison.OrdinalIgnoreCase) == true ||
                                           accessPoint.AuthAlgorithm == Dot11AuthAlgorithm.WEP || accessPoint.AuthAlgorithm == Dot11AuthAlgorithm.SharedKey);
        }
        /// <summary>
        /// Used only in trace text; exceptions become part of the returned string instead of
        /// propagating.
        /// </summary>
        private static string GetInternetConnectionTraceInfo()
        {
            try
            {
                var inetProfile = NetworkInformation.GetInternetConnectionProfile();
                string connectivityLevel = null;
                var isWan = false;
                var isLan = false;
                if (inetProfile != null)
                {
                    connectivityLevel = inetProfile.GetNetworkConnectivityLevel().ToString();
                    // The labels isWan and isLan hold the profile's WWAN and WLAN flags
                    // respectively.
                    isWan = inetProfile.IsWwanConnectionProfile;
                    isLan = inetProfile.IsWlanConnectionProfile;
                }
                return $" InternetConnectionProfile {{avail: {inetProfile != null}, isWan:{isWan}, isLan:{isLan}, connectivityLvl:{connectivityLevel} }}";
            }
            catch (Exception ex)
            {
                return "Unexpected exception in GetInternetConnectionTraceInfo. " + ex;
            }
        }

        /// <summary>
        /// Detaches from the scanner, so later status changes no longer start checks.
        /// </summary>
        public void Dispose() => _wifiScanner.ConnectionStatusChanged -= OnWifiConnectionStatusChanged;
    }
}
