/*
 * Wraps application-level queries: the current version string, several predicates that each check
 * an argument sequence for one requested action or install outcome, and a method that shows a
 * balloon on the tray icon.
 */
using System.Collections.Generic;

namespace DorlaTor.ViewModel.Wrappers.StaticModulesWrappers
{
    public interface IDorlaTorAppWrapper
    {
        string CurrentVersion { get; }
        bool QuitRequested(IEnumerable<string> args);
        bool ExitRequested(IEnumerable<string> args);
        bool ShowMessageRequested(IEnumerable<string> args);
        bool UninstallRequested(IEnumerable<string> args);
        bool UpgradeSucceeded(IEnumerable<string> args);
        bool UpgradeFailed(IEnumerable<string> args);
        bool AfterSilentInstall(IEnumerable<string> args);
        bool IsUninstallEnforcementFlow(IEnumerable<string> args);
        /// <summary>
        /// A balloon on the app's tray icon.
        /// </summary>
        void ShowNotification(string title, string text, TrayIcon.BalloonIcon icon);
    }
}
