/*
 * Implements IAppCommandsWrapper by forwarding every member to the static AppShell, so callers can
 * depend on an interface instead of AppShell itself. Each getter is expression-bodied, so every
 * read calls AppShell again; for example, NavigateTo calls GetNavigateCommand on each access.
 */
using GalaSoft.MvvmLight.Command;
using System;
using System.Threading.Tasks;
using App.Shell;
using DorlaTor.Core.Ipc.Model;
using System.Windows.Input;
using DorlaTor.Views;
using DorlaTor.Views.QuickAccess;

namespace DorlaTor.ViewModel.Wrappers.StaticModulesWrappers
{
    public class AppCommandsWrapper : IAppCommandsWrapper
    {
        public bool IsAppClosing => AppShell.IsQuitting();

        public ICommand QuitApp => AppShell.QuitApp;

        public RelayCommand<Type> NavigateTo => AppShell.GetNavigateCommand();
        public RelayCommand<string> OpenInBrowser => AppShell.OpenInBrowser;
        public QuickAccessWindow _quickAccessWindow => AppShell.quickAccessWindow;
        public OnboardingWindow _onboardingWindow => AppShell.onboardingWindow;
        public static bool AllowQuickAccessWindowClosing => AppShell.IsLayoutIdle();

        /// <summary>
        /// These statics belong to this class only. Static members of IAppCommandsWrapper are
        /// neither inherited nor implemented, so the same-named statics there are separate members
        /// with their own values.
        /// </summary>
        public static ICommand ShowWindowCommand => AppShell.GetShowWindowCommand();
        public static ICommand SignOutCommand => AppShell.GetLogoutCommand();
        /// <summary>
        /// AutoLogoutCommand returns AppShell's child navigate-back command, and
        /// OpenLocationsWindowCommand returns its mouse-down command.
        /// </summary>
        public static ICommand AutoLogoutCommand => AppShell.GetChildNavigateBackCommand();
        public static ICommand OpenLocationsWindowCommand => AppShell.GetMouseDownCommand();

        public void ShowQuickAccessWindow() => AppShell.ShowQuickAccess();

        public void CloseQuickAccessWindow() => AppShell.CloseQuickAccess();

        public void HideQuickAccessWindow() => AppShell.HideQuickAccess();

        public void ShowOnboardingWindow(bool forceClose = false) => AppShell.ShowOnboarding(forceClose);

        public void ShowNotificationWindow(TopNotification notification, bool showIfQuickAccessUiActive = false, bool showIfMainWindowActive = false)
            => AppShell.ShowNotification(notification, showIfQuickAccessUiActive, showIfMainWindowActive);

        public void CloseNotificationWindow(int index) => AppShell.CloseNotification(index);

        public void CloseAllOfNotificationWindow() => AppShell.CloseAllNotifications();

        /// <summary>
        /// Forwards to AppShell.CloseOnboardingWindow, while CloseOnboardingWindow below forwards
        /// to AppShell.DismissOnboarding.
        /// </summary>
        public void HideOnboardingWindow() => AppShell.CloseOnboardingWindow();

        public void CloseOnboardingWindow() => AppShell.DismissOnboarding();

        public void ShowWindow() => AppShell.ShowMainWindow();

        public void ShowMainWindow() => AppShell.RestoreMainWindow();

        /// <summary>
        /// Forwards to AppShell.RestartApp, not to a quit call.
        /// </summary>
        public void QuitWithMessage(bool userTriggered = false, bool disconnectAll = false) => AppShell.RestartApp(userTriggered, disconnectAll);

        /// <summary>
        /// Passes a fixed true as AppShell.Quit's third argument.
        /// </summary>
        public void Quit(bool userTriggered = false, bool disconnectAll = false) => AppShell.Quit(userTriggered, disconnectAll, true);

        /// <summary>
        /// Awaits AppShell.LogoutAsync, so its exceptions surface through the returned task.
        /// </summary>
        public async Task SignOutAsync(LogoutNotification notification = null, bool triggeredByUser = false) => await AppShell.LogoutAsync(notification, triggeredByUser);
    }
}
