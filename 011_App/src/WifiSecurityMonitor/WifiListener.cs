/*
 * Watches the Wi-Fi connection status through the scanner service and decides whether the
 * connected access point is insecure. A change to Connected starts CheckWifiSecurity on the thread
 * pool, under a lock. If the check finds an insecure connection, it sets _downloadFailed and fires
 * a one-shot timer at once. OnTimer probes a web address and retries every 3 seconds while the
 * probe fails. Once the probe succeeds, it either asks the owning handler to connect the VPN or
 * asks the UI to prompt sign-in. Leaving Connected clears the flag, and a drop from Connected to
 * NotConnected asks the handler to disconnect. Dispose only detaches the status handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Ipc;
using Newtonsoft.Json;
using NLog;
using DorlaTor.Agent.Analytics;
using DorlaTor.Core.EventReporters;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model.Wifi;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Service;
using WifiIpcService;
using Windows.Networking.Connectivity;

namespace WifiSecurityMonitor
{
    public class WifiListener : IDisposable
    {
        #region -- members
        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The owning handler, used to raise connect and disconnect requests.
        /// </summary>
        private WifiSvcHandler _wifiListener;
        /// <summary>
        /// Last status seen; incoming events equal to it are ignored, and the check runs only while
        /// it is Connected.
        /// </summary>
        private WifiStatus _wifiStatus;
        /// <summary>
        /// Serializes checks started by status changes, session start and UI requests, so they
        /// never interleave.
        /// </summary>
        private readonly object _checkWifiLockObj;
        /// <summary>
        /// Subscribers get true when Wi-Fi becomes Connected and false on any other status change.
        /// </summary>
        private Action<bool> _vpnConnectionChanged;
        private Timer _timer;
        private readonly IHolder<ISvcToUiCallbacks> _uiCallback;
        private readonly IWifiScannerSvc _wifiScannerSvc;
        private readonly YarkonEventReporter _reportingEventsLogSvc;
        /// <summary>
        /// Written on the check thread and read on the timer thread; true means an insecure
        /// connection is still awaiting action.
        /// </summary>
        private volatile bool _downloadFailed;
        /// <summary>
        /// Mirrors the VPN session state set by the handler, and picks connect versus sign-in
        /// prompt in OnConnectedAP.
        /// </summary>
        private bool _isAutoWifiSecurityEnabled;
        public void AddStatusChangedHandler(Action<bool> value)
        {
            _vpnConnectionChanged += value;
        }

        public void RemoveStatusChangedHandler(Action<bool> value)
        {
            _vpnConnectionChanged -= value;
        }

        internal bool IsAutoWifiSecurityEnabled()
        {
            return _isAutoWifiSecurityEnabled;
        }

        internal void SetAutoWifiSecurity(bool value)
        {
            // Only a change from false to true starts a check, and the returned task is not
            // awaited.
            if (_isAutoWifiSecurityEnabled != value)
            {
                _isAutoWifiSecurityEnabled = value;
                if (value)
                    RunSecurityCheckAsync();
            }
        }
        #endregion

        #region -- ctor
        public WifiListener(WifiSvcHandler wifiListener, IHolder<ISvcToUiCallbacks> uiCallback,
            IWifiScannerSvc wifiScannerSvc, YarkonEventReporter reportingEventsLogSvc)
        {
            _checkWifiLockObj = new object();
            _wifiListener = wifiListener;
            _wifiScannerSvc = wifiScannerSvc;
            _reportingEventsLogSvc = reportingEventsLogSvc;
            // Seeding from the scanner means a first event that repeats the current status is
            // ignored.
            _wifiStatus = _wifiScannerSvc.CurrentWifiStatus;
            _wifiScannerSvc.ConnectionStatusChanged += _wifiScannerSvc_ConnectionStatusChanged;

            _timer = new Timer(OnTimer);
            // Created disarmed and never given a period; each firing happens once, armed by the
            // check at 0 ms or by OnTimer at 3000 ms.
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
            _uiCallback = uiCallback;
        }
        #endregion

        private void OnTimer(object state)
        {
            try
            {
                var canAccessProbeUri = WebApi
                    .NewSmbWebApiClient(null).CanAccessProbeUri();
                // Example: the check flags an insecure network, the probe fails, and the timer
                // fires again 3 seconds later. This repeats until the probe succeeds or the flag
                // is cleared.
                if (this._downloadFailed && !canAccessProbeUri)
                {
                    _timer.Change(3000, Timeout.Infinite);
                    return;
                }

                // The flag is cleared when Wi-Fi leaves Connected between firings, so nothing is
                // done.
                if (!_downloadFailed)
                {
                    return;
                }

                // Reached only when the flag is set and the probe succeeded.
                OnConnectedAP();
            }
            catch (Exception ex)
            {
                // The timer is not rearmed here, so retries stop until a later check arms it
                // again.
                logger.Error(ex, "Unexpected exception while checking connected AP");
            }
        }

        private void OnConnectedAP()
        {
            // During a VPN session the handler is asked to connect; otherwise the UI is asked to
            // prompt, and nothing happens if no UI callback is attached.
            if (IsAutoWifiSecurityEnabled())
            {
                logger.Info("Initiating connect due to the Auto Wifi Security.");
                _wifiListener.RaiseConnectRequired();
            }
            else
            {
                _uiCallback.GetValue()?.OnAutoWifiSecuritySignInRequired();
            }
        }
        
        private void _wifiScannerSvc_ConnectionStatusChanged(object sender, WifiStatusEventArgs e)
        {
            // Duplicate notifications are dropped, so subscribers and checks react only to real
            // changes.
            if (e.NewStatus == _wifiStatus)
            {
                return;
            }

            logger.Trace(
                    $"Current WiFi connection status: {_wifiStatus}, new status: {e.NewStatus}. {GetInternetConnectionTraceInfo()}");
            var prvStatus = _wifiStatus;
            _wifiStatus = e.NewStatus;
            // Subscribers hear of the change before any check starts.
            _vpnConnectionChanged?.Invoke(e.NewStatus == WifiStatus.Connected);
            if (_wifiStatus == WifiStatus.Connected)
            {
                RunSecurityCheckAsync();
            }
            else
            {
                // Clearing the flag makes a pending timer firing return without acting.
                _downloadFailed = false;
                // send async indication to the VPN service in order to reset its unsecureConnection and not to block the ongoing connection
                if (prvStatus == WifiStatus.Connected && _wifiStatus == WifiStatus.NotConnected)
                {
                    logger.Info("WiFi disconnected, notifying VPN service to reset UnsecureWifi flag");
                    _wifiListener.RaiseDisconnectRequired();
                }
            }
        }

        public Task RunSecurityCheckAsync()
        {
            // Runs on the thread pool whatever the caller's scheduler, and cannot be cancelled.
            return Task.Factory.StartNew(CheckWifiSecurity, CancellationToken.None, TaskCreationOptions.None,
                TaskScheduler.Default);
        }

        private void CheckWifiSecurity()
        {
            string wifiInfo = null;
            string wifiBssid = null;
            var startReportDateTime = DateTime.UtcNow;
            try
            {
                lock (_checkWifiLockObj)
                {
                    // Status is checked again under the lock, because Wi-Fi may have left
                    // Connected after the check was queued.
                    if (this._wifiStatus != WifiStatus.Connected)
                    {
                        return;
                    }

                    try
                    {
                        // A failure here is only logged; the check continues and reports its
                        // events with a null BSSID.
                        wifiBssid = _wifiScannerSvc.GetWifiMacAddress();
                    }
                    catch (Exception ex)
                    {
                        logger.Warn(ex, "Failed to get WiFi MAC address.");
                    }

                    List<WifiAccessPoint> accessPoints;
                    try
                    {
                        accessPoints = _wifiScannerSvc.GetAccessPoints();
                    }
                    catch (Exception ex)
                    {
                        logger.Warn(ex, "Failed to detect access points.");
                        // Returning here ends the check before the start event is sent, so no
                        // start or end event is reported.
                        return;
                    }


                    // Not wrapped locally, so a failure falls through to the outer catch, which
                    // reports a failed-check event.
                    wifiInfo = _wifiScannerSvc.GetConnectedSsid();

                    _reportingEventsLogSvc?.ReportEvent(ReportingEventV2.BuildWifiSecurityCheckStartEvent(
                        startReportDateTime, wifiBssid, wifiInfo));

                    // The lambda form defers building the JSON until trace logging is actually
                    // written.
                    logger.Trace(() => $"Found access points: {JsonConvert.SerializeObject(accessPoints.Select(ap => new { ap.SSID, ap.IsConnected, ap.IsSecure, ap.HasProfile }))}");

                    // Only a connected access point can qualify, so this finds the current
                    // connection if it is insecure.
                    WifiAccessPoint insecureAp = accessPoints.FirstOrDefault(IsInsecure);

                    // Status says Connected, but no scanned access point is marked connected, so
                    // the connection is treated as insecure.
                    bool nullAndConnection = insecureAp == null && !accessPoints.Any(ap => ap.IsConnected) &&
                                             this._wifiStatus == WifiStatus.Connected;

                    if (nullAndConnection)
                    {
                        logger.Warn("Failed to detect connected access point, going to assume it is insecure.");
                        _reportingEventsLogSvc?.ReportEvent(ReportingEventV2.BuildWifiStatusNotSecuredStartSingleEvent(
                            DateTime.UtcNow, wifiBssid, wifiInfo));
                    }
                    else if (insecureAp != null)
                    {
                        logger.Info("Insecure Wifi connection detected: " + insecureAp.SSID);
                        _reportingEventsLogSvc?.ReportEvent(ReportingEventV2.BuildWifiStatusNotSecuredStartSingleEvent(
                            DateTime.UtcNow, wifiBssid, wifiInfo));
                    }
                    else if (accessPoints.Any(ap => ap.IsConnected))
                    {
                        logger.Info("Secure Wifi connection detected");
                        _reportingEventsLogSvc?.ReportEvent(ReportingEventV2.BuildWifiStatusSecuredStartSingleEvent(
                            DateTime.UtcNow, wifiBssid, wifiInfo));
                    }

                    if (insecureAp != null || nullAndConnection)
                    {
                        this._downloadFailed = true;
                        // Firing at 0 ms hands off to OnTimer on a timer thread, which probes
                        // before acting.
                        _timer.Change(0, Timeout.Infinite);
                    }

                    _reportingEventsLogSvc?.ReportEvent(ReportingEventV2.BuildWifiSecurityCheckEndEvent(
                        DateTime.UtcNow, wifiBssid, wifiInfo));
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                _reportingEventsLogSvc?.ReportEvent(ReportingEventV2.BuildWifiSecurityCheckFailedEvent(DateTime.UtcNow,
                    ErrorExtractor.Get(WifiSecurityCheckError.Unknown),
                    wifiBssid, wifiInfo));
            }
        }


        /// <summary>
        /// Returns true only when a connected, untrusted access point counts as insecure, and false
        /// if scanning throws.
        /// </summary>
        public static bool HasAccessPoints(IWifiScannerSvc wifiScannerSvc)
        {
            try
            {
                var accessPoints = wifiScannerSvc.GetAccessPoints();
                return accessPoints.Any(ap =>
                    IsInsecure(ap));
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Failed to detect access points.");
                return false;
            }
        }

        private static bool IsInsecure(WifiAccessPoint ap)
        {
            // Trusted only when the feature is on and the SSID is in the list ignoring case; for
            // example, "Office" matches "OFFICE".
            bool isTrusted = ServiceSettings.Instance.TrustedSsidsEnabled &&
                             ServiceSettings.Instance.TrustedSsids
                                 .Contains(ap.SSID, StringComparer.OrdinalIgnoreCase);
            // Trust outranks every other test, including the machine environment variable. That
            // variable is read on each call, and only "true" in any case forces insecure. Open or
            // shared-key authentication also counts as insecure even when IsSecure is set.
            return ap.IsConnected &&
                   !isTrusted &&
                   (!ap.IsSecure ||
                    "true".Equals(
                        Environment.GetEnvironmentVariable(
                            "svpn_force_insecure_wifi",
                            EnvironmentVariableTarget.Machine),
                        StringComparison.OrdinalIgnoreCase)
                    || ap.AuthAlgorithm == Dot11AuthAlgorithm.Open ||
                    ap.AuthAlgorithm == Dot11AuthAlgorithm.SharedKey);
        }

        private static string GetInternetConnectionTraceInfo()
        {
            try
            {
                // Null when there is no internet profile; the values below keep their defaults,
                // and the level prints as empty.
                var inetProfile = NetworkInformation.GetInternetConnectionProfile();
                NetworkConnectivityLevel? connectivityLevel = null;
                var isWan = false;
                var isLan = false;
                if (inetProfile != null)
                {
                    connectivityLevel = inetProfile.GetNetworkConnectivityLevel();
                    isWan = inetProfile.IsWwanConnectionProfile;
                    isLan = inetProfile.IsWlanConnectionProfile;
                }

                return
                    $" InternetConnectionProfile {{avail: {inetProfile != null}, isWan:{isWan}, isLan:{isLan}, connectivityLvl:{connectivityLevel} }}";
            }
            catch (Exception ex)
            {
                // Returns text instead of throwing, because the result is embedded in a log
                // message.
                return $"Unexpected exception in GetInternetConnectionTraceInfo. {ex.ToString()}";
            }
        }

        public void Dispose()
        {
            // Detaching the handler stops status changes from starting new checks on this
            // instance.
            _wifiScannerSvc.ConnectionStatusChanged -= _wifiScannerSvc_ConnectionStatusChanged;
        }
    }
}
