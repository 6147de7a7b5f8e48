using System;
using System.Threading.Tasks;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using NLog;

namespace DorlaTor.Core
{
    /// <summary>
    /// Starts the desktop program with Windows through a value named after the product under
    /// HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Run: the program's path and its start
    /// reasons (AppStartReasonCmdArg), which say how it starts (AutoRun, StartOnBoot, ResumeVpn,
    /// and AlwaysOn while Always-On keeps it running). The service writes the value; the desktop
    /// program, which may not write there, hands its changes to the service (IServiceConfigSvc),
    /// except at uninstall, when the service is gone.
    /// </summary>
    public class Autorun
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private const string RunKeyName = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        private const AppStartReasons StartWithWindows = AppStartReasons.AutoRun | AppStartReasons.StartOnBoot | AppStartReasons.ResumeVpn;

        private readonly string path;
        private readonly IServiceConfigSvc serviceConfigSvc;

        private Autorun(string path, IServiceConfigSvc serviceConfigSvc)
        {
            this.path = path;
            this.serviceConfigSvc = serviceConfigSvc;
        }

        public static Autorun Instance { get; private set; }

        public static void InitSingleton(string path, IServiceConfigSvc serviceConfigSvc = null)
        {
            Instance = new Autorun(path, serviceConfigSvc);
        }

        /// <summary>The reasons the program starts with; None when it does not start with Windows.</summary>
        public AppStartReasons GetStartReasons()
        {
            string command = RegistryManager.GetValue(RunKeyName, DorlaTorProcess.ProductName) as string;
            return command == null ? AppStartReasons.None : AppStartReasonCmdArg.Parse(command);
        }

        public bool IsEnabled(AppStartReasons reason)
        {
            return HasReason(reason) ?? false;
        }

        /// <summary>As IsEnabled, but true when the entry cannot be read.</summary>
        public bool IsEnabledOrUnknown(AppStartReasons reason)
        {
            return HasReason(reason) ?? true;
        }

        private bool? HasReason(AppStartReasons reason)
        {
            try
            {
                return reason != AppStartReasons.None && GetStartReasons().HasFlag(reason);
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Cannot read the autorun entry");
                return null;
            }
        }

        /// <summary>
        /// Turns starting with Windows on or off. A change that comes from Always-On only adds or
        /// removes the AlwaysOn reason; any other turns the whole entry on or off.
        /// </summary>
        public void Enable(bool enable, AutorunReason reason)
        {
            if (serviceConfigSvc != null && reason != AutorunReason.Uninstall)
            {
                Logger.Info($"Autorun {(enable ? "on" : "off")} ({reason}): asking the service");
                serviceConfigSvc.EnableAutorun(new EnableAutorunArgs { value = enable, reason = reason })
                    .ContinueWith(t => Logger.Warn(t.Exception, "The service did not change autorun"), TaskContinuationOptions.OnlyOnFaulted);
                return;
            }

            try
            {
                bool alwaysOn = IsAlwaysOnReason(reason);
                AppStartReasons current = GetCurrentOrNone();
                AppStartReasons reasons = enable
                    ? current | StartWithWindows | (alwaysOn ? AppStartReasons.AlwaysOn : AppStartReasons.None)
                    : alwaysOn ? current & ~AppStartReasons.AlwaysOn : AppStartReasons.None;

                if (reasons == AppStartReasons.None)
                {
                    RegistryManager.DeleteValue(RunKeyName, DorlaTorProcess.ProductName);
                }
                else
                {
                    RegistryManager.CreateKeyAndSetValue(RunKeyName, DorlaTorProcess.ProductName, "\"" + path + "\" " + AppStartReasonCmdArg.Compose(reasons));
                }
                Logger.Info($"Autorun {(enable ? "on" : "off")} ({reason}): start reasons {reasons}");
            }
            catch (Exception e)
            {
                Logger.Error(e, $"Cannot turn autorun {(enable ? "on" : "off")} ({reason})");
            }
        }

        private AppStartReasons GetCurrentOrNone()
        {
            try
            {
                return GetStartReasons();
            }
            catch (ArgumentException)
            {
                // The Run key itself is missing.
                return AppStartReasons.None;
            }
        }

        private static bool IsAlwaysOnReason(AutorunReason reason)
        {
            switch (reason)
            {
                case AutorunReason.AlwaysOn:
                case AutorunReason.AlwaysOnChanged:
                case AutorunReason.TrayUi:
                case AutorunReason.ClientPlatformSettings:
                case AutorunReason.ChangedInSettings:
                    return true;
                default:
                    return false;
            }
        }
    }
}
