using System.Collections.Generic;
using AgentStartup;

namespace DorlaTor.ViewModel.Wrappers.StaticModulesWrappers;

/// <summary>
/// Holds no state and forwards the start-up checks to AppStartup and the tray notice to the tray
/// icon, so screens can depend on
/// IDorlaTorAppWrapper and be given another implementation in place of the static startup class.
/// </summary>
public class DorlaTorAppWrapper : IDorlaTorAppWrapper
{
    /// <summary>
    /// Read from AppStartup on every access; nothing is cached here.
    /// </summary>
    public string CurrentVersion => AppStartup.CurrentVersion;

    public bool QuitRequested(IEnumerable<string> args)
    {
        return AppStartup.IsQuitArg(args);
    }

    public bool ExitRequested(IEnumerable<string> args)
    {
        return AppStartup.IsShutdownArg(args);
    }

    public bool ShowMessageRequested(IEnumerable<string> args)
    {
        return AppStartup.IsRelaunchArg(args);
    }
    
    public bool UninstallRequested(IEnumerable<string> args)
    {
        return AppStartup.IsUninstallArg(args);
    }

    public bool UpgradeSucceeded(IEnumerable<string> args)
    {
        return AppStartup.IsSettingsArg(args);
    }

    public bool UpgradeFailed(IEnumerable<string> args)
    {
        return AppStartup.HasUpgradeFailedReason(args);
    }

    public bool AfterSilentInstall(IEnumerable<string> args)
    {
        return AppStartup.IsBackgroundArg(args);
    }

    public bool IsUninstallEnforcementFlow(IEnumerable<string> args)
    {
        return AppStartup.IsUninstallEnforcementArg(args);
    }

    public void ShowNotification(string title, string text, TrayIcon.BalloonIcon icon)
    {
        WpfApplication.GetInstance().GetTaskbarIconVm()?.ShowBalloon(title, text, icon);
    }
}
