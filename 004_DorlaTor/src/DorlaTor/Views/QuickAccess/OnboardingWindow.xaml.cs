/*
 * A quick-access navigation window that chooses its first page from the first-run setting. On
 * first run it shows the onboarding page with an OnboardingPageVm, and when that view model asks
 * to close it navigates to the login page; otherwise it opens the login page directly. It logs
 * creation, closing and loss of focus with a window-state description, and it dismisses onboarding
 * through the shell whenever it is deactivated.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using App.Shell;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using DorlaTor.ViewModel.DependenciesManagers;
using DorlaTor.ViewModel;

namespace DorlaTor.Views.QuickAccess
{
    /// <summary>
    /// Interaction logic for OnboardingWindow.xaml
    /// </summary>
    public partial class OnboardingWindow : System.Windows.Navigation.NavigationWindow
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public OnboardingWindow()
        {
            Uri loginPage = new Uri("/Views/QuickAccess/QuickAccessLoginPage.xaml",
                UriKind.Relative);

            // The first-run flag is cleared as soon as the onboarding page is chosen, not when
            // onboarding finishes, so a window reopened after being closed mid-onboarding starts
            // on the login page.
            if (WpfApplication.GetInstance().GetAppSettings().GetIsFirstRun())
            {
                Source = new Uri("/Views/QuickAccess/QuickAccessOnboardingPage.xaml", UriKind.Relative);
                var viewModel = new OnboardingPageVm(WpfApplication.GetServiceProvider().GetRequiredService<ExternalDependenciesManager>(), WpfApplication.GetServiceProvider().GetRequiredService<InternalDependenciesManager>())
                {
                    IsQuickAccess = true
                };
                // The handler captures loginPage, so a close request replaces onboarding with the
                // login page inside this same window.
                viewModel.OnRequestClose += delegate(object sender, EventArgs args)
                {
                    NavigationService.Navigate(loginPage);
                };
                DataContext = viewModel;
                WpfApplication.GetInstance().GetAppSettings().SetIsFirstRun(false);
            }
            else
            {
                Source = loginPage;
            }

            InitializeComponent();

            MouseDown += Window_MouseDown;
            _logger.Info($"Quick-access login window created. {WindowDiagnostics.WindowStateReader.DescribeWindowState()}");
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// The window is repositioned using the new height each time its size changes.
        /// </summary>
        private void OnboardingWindow_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            QuickAccessWindow.AdjustWindowPosition(this, e.NewSize.Height);
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            _logger.Info("Quick-access login window closed. " + WindowDiagnostics.WindowStateReader.DescribeWindowState());
        }

        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);
            _logger.Info("Quick-access login window lost focus. " + WindowDiagnostics.WindowStateReader.DescribeWindowState());

            // Any exception from dismissing onboarding is swallowed, so losing focus never throws
            // out of this override.
            try
            {
                AppShell.DismissOnboarding();
            }
            catch
            {
            }
        }
    }
}
