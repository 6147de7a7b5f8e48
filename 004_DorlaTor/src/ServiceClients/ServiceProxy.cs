/*
 * Client-side helper that changes settings held by a separate service process over WCF. Each call
 * opens a fresh channel, invokes one operation and closes the channel. Most setters first read the
 * current value and send a change only when it differs. Wi-Fi and trusted-SSID changes also update
 * local state: the WifiSettings handlers and the ServiceSettings cache.
 */
using System;
using System.Threading;
using NLog;
using System.ServiceModel;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Service;

namespace ServiceClients
{
    public class ServiceProxy
    {
        private static readonly Logger m_Logger = LogManager.GetCurrentClassLogger();

        public bool IsServiceReachable()
        {
            return Wcf.InvokeWcfThenClose(Wcf.CreateNamedPipesChannel<IServiceConfigSvc>(), (svc) => svc.IsReachable());         
        }

        public bool SetWifiNotifications(bool enable)
        {
            // This first query sits outside the try block, so a failure here reaches the caller
            // instead of returning a value.
            var currentSetting = Wcf.InvokeWcfThenClose(Wcf.CreateNamedPipesChannel<IWifiSvc>(), (s) => s.CheckWifiNotificationsEnabled());
            
            // Returns the state believed to be in effect. That is the requested value if it
            // already holds or the change succeeds, and the previous value if the change throws.
            if (currentSetting == enable)
                return enable;

            try
            {
                // Opens a fresh named-pipe channel for this call and closes it afterwards, like the
                // other calls here.
                Wcf.InvokeWcfThenClose(Wcf.CreateNamedPipesChannel<IWifiSvc>(), (s) => s.EnableWifiNotifications(enable));

                var wifiListener = WifiSettings.Instance();
                if (enable)
                {
                    wifiListener.StartHandlers();
            
                    // The connection check runs on the thread pool so the caller is not blocked.
                    // Its errors are only logged and do not change the returned value.
                    ThreadPool.QueueUserWorkItem(state =>
                    {
                        try
                        {
                            wifiListener.UpdateWifiInformation();
                        }
                        catch (Exception ex)
                        {
                            m_Logger.Error(ex, "Failed to check current connection security while enabling AutoWifiSecurity");
            
                        }
                    });
                }
                else
                {
                    wifiListener.StopHandlers();
                }
            }
            catch (Exception ex)
            {
                m_Logger.Error(ex, "Unexpected error while trying to change AutoWifiSec state.");
                return currentSetting;
            }
            
            return enable;
        }

        public void SetKillSwitch(bool enableKillSwitch, bool? enableLocalPrinterConnection = null)
        {
            var ksSettings = Wcf.InvokeWcfThenClose<IServiceConfigSvc, KillSwitchSettings>(s => s.GetKillSwitchSettings());
            if (ksSettings == null)
                return;
            
            bool hasChanges = false;

            // A null flag counts as disabled: if the service reports null and false is requested,
            // nothing is sent.
            if (enableKillSwitch != (ksSettings.IsKillSwitchEnabled ?? false))
            {
                ksSettings.IsKillSwitchEnabled = enableKillSwitch;
                hasChanges = true;
            }
            
            // A null argument leaves the printer setting untouched. Once either flag has changed,
            // the whole fetched settings object is sent back.
            if (enableLocalPrinterConnection != null && enableLocalPrinterConnection != (ksSettings.IsLocalPrinterConnectionAllowed ?? false))
            {
                ksSettings.IsLocalPrinterConnectionAllowed = enableLocalPrinterConnection;
                hasChanges = true;
            }
            
            if (hasChanges)
                Wcf.InvokeWcfThenClose<IServiceConfigSvc>(svc => svc.SetKillSwitchSettings(ksSettings));
        }
        
        public void SetDnsLeakFix(bool enableDnsLeakFix)
        {
     
            var current =
                Wcf.InvokeWcfThenClose<IServiceConfigSvc, bool>(svc => svc.IsDnsLeakFixEnabled());
     
            if (enableDnsLeakFix != current)
                Wcf.InvokeWcfThenClose<IServiceConfigSvc>(svc => svc.EnableDnsLeakFix(enableDnsLeakFix));
        }
     
        public void SetCrashReports(bool sendCrashReports)
        {
            // Unlike the other setters, this sends the value without reading the current one
            // first.
            Wcf.InvokeWcfThenClose<IServiceConfigSvc>(svc => svc.EnableLoggly(sendCrashReports));
        }

        public void SetTrustedSsids(string[] trustedSsids, bool enableTrustedSsids)
        {
            // These are two separate calls, each on its own channel. Each cache field is assigned
            // inside its lambda, only after the matching service call returns.
            Wcf.InvokeWcfThenClose(Wcf.CreateNamedPipesChannel<IWifiSvc>(), s =>
            {
                s.SetTrustedSsids(trustedSsids);
                ServiceSettings.Instance.TrustedSsids = trustedSsids;
            });
            
            Wcf.InvokeWcfThenClose(Wcf.CreateNamedPipesChannel<IWifiSvc>(), s =>
            {
                s.EnableTrustedSsids(enableTrustedSsids);
                ServiceSettings.Instance.TrustedSsidsEnabled = enableTrustedSsids;
            });
        }

        public void SetEnforcedTrustedSsids(string[] enforcedTrustedSsids)
        {
            Wcf.InvokeWcfThenClose(Wcf.CreateNamedPipesChannel<IWifiSvc>(), s =>
            {
                s.SetEnforcedTrustedSsids(enforcedTrustedSsids);
                ServiceSettings.Instance.EnforcedTrustedSsids = enforcedTrustedSsids;
            });
        }
    }
}
