/*
 * Watches the Wi-Fi connection status reported by the scanner and decides whether the connected
 * access point is insecure. When the status becomes Connected, or auto security is switched on, a
 * background scan runs under a lock. If it finds an untrusted insecure connected access point, or
 * finds no connected one at all, it sets a volatile flag and fires a one-shot probe timer. The
 * timer callback keeps retrying every 3 seconds until the probe URI is reachable. It then either
 * calls the firewall guard (auto security on) or asks the UI callback for sign-in. Leaving
 * Connected clears the flag, and a Connected→Disconnected transition also notifies the firewall
 * guard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using DorlaTor.Core;
using DorlaTor.Core.Ipc;
using DorlaTor.Core.InterProcessCommunication;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model.Wifi;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Service;
using NLog;

namespace WifiSecurityMonitoring
{
    public class WifiSecurityMonitor : IDisposable
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly object syncRoot;

        private FirewallGuard firewallGuard;

        private WifiStatus currentWifiStatus;

        private bool autoSecurityEnabled;
        private Action<bool> statusChanged;

        /// <summary>
        /// Lock-free add: takes a snapshot of the delegate, combines it with the new one, and
        /// stores the result only if the field still holds the snapshot. Otherwise it retries with
        /// whatever another thread stored, so concurrent adds are never lost.
        /// </summary>
        public void AddStatusListener(Action<bool> value)
        {
            Action<bool> action = this.statusChanged;
            Action<bool> action2;
            do
            {
                action2 = action;
                Action<bool> value2 = (Action<bool>)Delegate.Combine(action2, value);
                action = Interlocked.CompareExchange(ref this.statusChanged, value2, action2);
            }
            while ((object)action != action2);
        }

        /// <summary>
        /// Same compare-and-swap loop as AddStatusListener. Removing a delegate that is not in the
        /// list leaves it unchanged.
        /// </summary>
        public void RemoveStatusListener(Action<bool> value)
        {
            Action<bool> action = this.statusChanged;
            Action<bool> action2;
            do
            {
                action2 = action;
                Action<bool> value2 = (Action<bool>)Delegate.Remove(action2, value);
                action = Interlocked.CompareExchange(ref this.statusChanged, value2, action2);
            }
            while ((object)action != action2);
        }

        internal bool GetAutoSecurityEnabled()
        {
            return this.autoSecurityEnabled;
        }

        /// <summary>
        /// Only a real change does anything, and only a false→true change starts a scan. Turning it
        /// off stops no probe already pending; that probe then takes the UI branch of
        /// HandleInsecureWifi.
        /// </summary>
        internal void SetAutoSecurityEnabled(bool value)
        {
            if (this.autoSecurityEnabled != value)
            {
                this.autoSecurityEnabled = value;
                if (value)
                {
                    // The returned task is not awaited. ScanAccessPoints logs its own exceptions.
                    ScanAccessPointsAsync();
                }
            }
        }

        /// <summary>
        /// The timer is only ever used as one-shot (period -1). Change(0, -1) fires it at once, and
        /// OnProbeTimer re-arms it for 3000 ms while the probe is unreachable.
        /// </summary>
        private System.Threading.Timer probeTimer;

        private readonly CallbackHolder<ISvcToUiCallbacks> uiCallbacks;

        private readonly IWifiScannerSvc wifiScanner;

        /// <summary>
        /// Volatile because the scan task and the status event write it, while the timer thread
        /// reads it.
        /// </summary>
        private volatile bool insecureWifiDetected;
        public WifiSecurityMonitor(FirewallGuard wifiService, CallbackHolder<ISvcToUiCallbacks> ipcClientGetter, IWifiScannerSvc wifiScanner)
        {
            this.syncRoot = new object();
            this.firewallGuard = wifiService;
            this.wifiScanner = wifiScanner;
            // Seeds the current status so the first event is compared against the scanner's real
            // state.
            this.currentWifiStatus = this.wifiScanner.CurrentWifiStatus;
            this.wifiScanner.ConnectionStatusChanged += OnConnectionStatusChanged;
            this.probeTimer = new System.Threading.Timer(OnProbeTimer);
            // Keeps the timer disarmed until a scan flags an insecure access point.
            this.probeTimer.Change(-1, -1);
            this.uiCallbacks = ipcClientGetter;
        }

        private void OnProbeTimer(object ignored)
        {
            try
            {
                // The flag is true when the probe URI is reachable. Insecure and unreachable
                // re-arms the timer for 3 s. Insecure and reachable handles the case once without
                // re-arming. Not insecure stops the loop. An exception is logged and also stops
                // retries until the next scan.
                bool flag = WebApi.NewSmbWebApiClient(null).CanAccessProbeUri();
                if (this.insecureWifiDetected && !flag)
                {
                    this.probeTimer.Change(3000, -1);
                }
                else if (this.insecureWifiDetected)
                {
                    HandleInsecureWifi();
                }
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Unexpected exception while checking connected AP");
            }
        }

        private void HandleInsecureWifi()
        {
            // The setting is read when the probe succeeds, not when the insecure access point was
            // found.
            if (GetAutoSecurityEnabled())
            {
                Log.Info("Initiating connect due to the Auto Wifi Security.");
                firewallGuard.d1mAHvZJDj();
            }
            else
            {
                // If the holder yields null, no UI notification is sent.
                uiCallbacks.IvSn0g6BU8Z()?.OnAutoWifiSecuritySignInRequired();
            }
        }

        private void OnConnectionStatusChanged(object ignored, WifiStatusEventArgs e)
        {
            // Repeated events with the same status are ignored, so listeners and scans run only on
            // real transitions.
            if (e.NewStatus != this.currentWifiStatus)
            {
                Log.Trace($"Current WiFi connection status: {this.currentWifiStatus}, new status: {e.NewStatus}. {GetInternetConnectionTraceInfo()}");
                // Keeps the previous status so a direct Connected→Disconnected change can be
                // detected below.
                WifiStatus wifiStatus = this.currentWifiStatus;
                this.currentWifiStatus = e.NewStatus;
                // Listeners get true only for Connected and run on the thread that raised the
                // scanner event.
                statusChanged?.Invoke(e.NewStatus == WifiStatus.Connected);
                // On Connected the flag is left as it is; the scan sets it if needed.
                if (this.currentWifiStatus == WifiStatus.Connected)
                {
                    ScanAccessPointsAsync();
                    return;
                }
                // Any status other than Connected clears the flag, so a pending probe stops at its
                // next tick.
                this.insecureWifiDetected = false;
                // Only Connected→Disconnected notifies the firewall guard; other transitions away
                // from Connected do not.
                if (wifiStatus == WifiStatus.Connected && this.currentWifiStatus == WifiStatus.Disconnected)
                {
                    Log.Info("WiFi disconnected, notifying VPN service to reset UnsecureWifi flag");
                    this.firewallGuard.BalAbqPdH6();
                }
            }
        }

        public Task ScanAccessPointsAsync()
        {
            // Runs on the thread pool with no cancellation.
            return Task.Factory.StartNew(ScanAccessPoints, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
        }

        private void ScanAccessPoints()
        {
            try
            {
                // The lock serializes scans started by status events and by
                // SetAutoSecurityEnabled.
                lock (syncRoot)
                {
                    // Status is checked again because it may have changed since the scan was
                    // queued.
                    if (this.currentWifiStatus != WifiStatus.Connected)
                    {
                        return;
                    }
                    List<WifiAccessPoint> accessPoints = new List<WifiAccessPoint>();
                    try
                    {
                        // If listing fails, the method returns without touching the flag or the
                        // timer.
                        accessPoints = this.wifiScanner.GetAccessPoints();
                    }
                    catch (Exception exception)
                    {
                        Log.Warn(exception, "Failed to detect access points.");
                        return;
                    }
                    // The lambda overload defers JSON serialization until trace logging is
                    // actually enabled.
                    Log.Trace(() => "Found access points: " + JsonConvert.SerializeObject(from ap in accessPoints
                                                                                          select new
                                                                                          {
                                                                                              ap.SSID,
                                                                                              ap.IsConnected,
                                                                                              ap.IsSecure,
                                                                                              ap.HasProfile
                                                                                          }));
                    WifiAccessPoint wifiAccessPoint = accessPoints.FirstOrDefault(IsUntrustedInsecureAccessPoint);
                    bool flag;
                    // Fallback: Connected is reported but no scanned access point claims to be
                    // connected, so the connection is treated as insecure. For example, three
                    // access points all with IsConnected false give flag2 true. A connected secure
                    // access point gives both results false, and nothing happens.
                    if (wifiAccessPoint == null && !accessPoints.Any((WifiAccessPoint ap) => ap.IsConnected))
                    {
                        flag = this.currentWifiStatus == WifiStatus.Connected;
                    }
                    else
                    {
                        flag = false;
                    }
                    bool flag2 = flag;
                    if (flag2)
                    {
                        Log.Warn("Failed to detect connected access point, going to assume it is insecure.");
                    }
                    else if (wifiAccessPoint != null)
                    {
                        Log.Info("Insecure Wifi connection detected: " + wifiAccessPoint.SSID);
                    }
                    if (wifiAccessPoint != null || flag2)
                    {
                        this.insecureWifiDetected = true;
                        // Starts the probe loop right away; the period -1 means it fires once.
                        this.probeTimer.Change(0, -1);
                    }
                }
            }
            catch (Exception exception2)
            {
                Log.Error(exception2);
            }
        }

        /// <summary>
        /// Static check that needs no monitor instance. A scanner failure is logged and reported as
        /// false.
        /// </summary>
        public static bool HasAccessPoints(IWifiScannerSvc wifiScanner)
        {
            try
            {
                return wifiScanner.GetAccessPoints().Any(IsUntrustedInsecureAccessPoint);
            }
            catch (Exception exception)
            {
                Log.Warn(exception, "Failed to detect access points.");
                return false;
            }
        }

        /// <summary>
        /// The access point must be connected. It counts as trusted only when the trusted list is
        /// enabled and contains its SSID, compared case-insensitively, and trust overrides every
        /// insecurity test. It is insecure if IsSecure is false, if the machine variable
        /// svpn_force_insecure_wifi equals "true" (any case), or if its auth algorithm is Open or
        /// Shared. For example, a connected, secure, untrusted access point using Shared auth
        /// matches.
        /// </summary>
        private static bool IsUntrustedInsecureAccessPoint(WifiAccessPoint ap)
        {
            bool trusted = ServiceSettings.Instance.TrustedSsidsEnabled && ServiceSettings.Instance.TrustedSsids.Contains(ap.SSID, StringComparer.OrdinalIgnoreCase);
            return ap.IsConnected && !trusted && (!ap.IsSecure || "true".Equals(Environment.GetEnvironmentVariable("svpn_force_insecure_wifi", EnvironmentVariableTarget.Machine), StringComparison.OrdinalIgnoreCase) || ap.AuthAlgorithm == Dot11AuthAlgorithm.Open || ap.AuthAlgorithm == Dot11AuthAlgorithm.Shared);
        }

        /// <summary>
        /// Builds a diagnostic suffix for the trace log. Any exception is returned as text, so the
        /// caller's logging never throws. A null profile is reported as avail: False with the
        /// default values.
        /// </summary>
        private static string GetInternetConnectionTraceInfo()
        {
            try
            {
                var inetProfile = Windows.Networking.Connectivity.NetworkInformation.GetInternetConnectionProfile();
                Windows.Networking.Connectivity.NetworkConnectivityLevel? connectivityLevel = null;
                bool isWan = false;
                bool isLan = false;
                if (inetProfile != null)
                {
                    connectivityLevel = inetProfile.GetNetworkConnectivityLevel();
                    isWan = inetProfile.IsWwanConnectionProfile;
                    isLan = inetProfile.IsWlanConnectionProfile;
                }

                // Doubled braces produce literal { and } inside the interpolated string.
                return $" InternetConnectionProfile {{avail: {inetProfile != null}, isWan:{isWan}, isLan:{isLan}, connectivityLvl:{connectivityLevel} }}";
            }
            catch (Exception exception)
            {
                return "Unexpected exception in GetInternetConnectionTraceInfo. " + exception;
            }
        }

        /// <summary>
        /// Unsubscribing stops further status transitions and the scans they start.
        /// </summary>
        public void Dispose()
        {
            this.wifiScanner.ConnectionStatusChanged -= OnConnectionStatusChanged;
        }
    }
}
