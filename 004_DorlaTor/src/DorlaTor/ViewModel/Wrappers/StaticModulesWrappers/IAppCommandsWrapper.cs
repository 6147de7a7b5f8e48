/*
 * Declares the window, navigation, notification, quit and sign-out operations that
 * AppCommandsWrapper implements by forwarding to AppShell. The static members declared here are
 * not part of what an implementer provides; callers reach them only through the interface name.
 */
using GalaSoft.MvvmLight.Command;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Views;
using DorlaTor.Views.QuickAccess;
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace DorlaTor.ViewModel.Wrappers.StaticModulesWrappers
{
    public interface IAppCommandsWrapper
    {
        private static bool allowQuickAccessWindowClosing = true;
        private static readonly ICommand showWindowCommand;
        private static readonly ICommand signOutCommand;
        private static readonly ICommand autoLogoutCommand;
        private static readonly ICommand openLocationsWindowCommand;

        /// <summary>
        /// A process-wide flag that is true until some caller sets it, shared by everything that
        /// reads it through IAppCommandsWrapper.
        /// </summary>
        static bool AllowQuickAccessWindowClosing { get { return allowQuickAccessWindowClosing; } set { allowQuickAccessWindowClosing = value; } }

        static ICommand ShowWindowCommand => showWindowCommand;

        static ICommand SignOutCommand => signOutCommand;

        static ICommand AutoLogoutCommand => autoLogoutCommand;

        static ICommand OpenLocationsWindowCommand => openLocationsWindowCommand;
        public bool IsAppClosing { get; }

        ICommand QuitApp { get; }
        RelayCommand<Type> NavigateTo { get; }
        RelayCommand<string> OpenInBrowser { get; }
        QuickAccessWindow _quickAccessWindow { get; }
        OnboardingWindow _onboardingWindow { get; }

        void ShowQuickAccessWindow();
        void CloseQuickAccessWindow();
        void HideQuickAccessWindow();
        /// <summary>
        /// Optional parameter defaults come from the type a call is made through. Here and in
        /// AppCommandsWrapper they match, so calls behave the same either way.
        /// </summary>
        void ShowOnboardingWindow(bool forceClose = false);
        void ShowNotificationWindow(TopNotification notification, bool showIfQuickAccessUiActive = false, bool showIfMainWindowActive = false);
        void CloseNotificationWindow(int index);
        void CloseAllOfNotificationWindow();
        void HideOnboardingWindow();
        void CloseOnboardingWindow();
        void ShowWindow();
        void ShowMainWindow();
        void QuitWithMessage(bool userTriggered = false, bool disconnectAll = false);
        void Quit(bool userTriggered = false, bool disconnectAll = false);
        Task SignOutAsync(LogoutNotification notification = null, bool triggeredByUser = false);
    }
}
