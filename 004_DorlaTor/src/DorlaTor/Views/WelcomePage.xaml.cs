/*
 * Welcome page that shows a slider of content with clickable indicators and sends the wizard's
 * finish and cancel buttons to the free-trial signup page and the workspace selection page. The
 * constructor sizes the main window to its content and saves the window's resize mode in Tag. The
 * Unloaded handler puts that mode back and detaches itself.
 */
using System;
using System.Windows;
using DorlaTor.Properties;
using DorlaTor.SkinManagement;
using DorlaTor.Controls;
using Microsoft.Expression.Media.Effects;
using DorlaTor.Core.PwdSpecific;
using System.Windows.Controls;
using System.Windows.Input;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Core.PrlDebug;
using DorlaTor.Core.Logging;
using Navigation;

namespace DorlaTor.Views {
    // The built copy of Navigation.NavigationExtensions; the namespace DorlaTor.NavigationExtensions would hide it here.
    using NavigationExtensions = global::DorlaTor.NavigationExtensions.NavigationServiceExtensions;

    /// <summary>
    /// Interaction logic for WelcomePage.xaml
    /// </summary>
    public partial class WelcomePage : Page {
        private readonly HorizontalAlignment jp;
        public HorizontalAlignment LoginButtonHorizontalAlignment {
            get {
                return jp;
            }
        }
        public WelcomePage ()
        {
            // Centered when WebApi.IsSmbWebApiUsed is true, otherwise left; exposed through
            // LoginButtonHorizontalAlignment.
            jp = WebApi.IsSmbWebApiUsed ? HorizontalAlignment.Center : HorizontalAlignment.Left;

            // The resource format string gets the skin's short app name as its first argument.
            Title = String.Format (Properties.Resources.d8OtzNwtlj (), SkinManager.Default.AppDispNameShort);

            Application.Current.MainWindow.SizeToContent = SizeToContent.WidthAndHeight;
            // Saved here so OnUnloaded can restore it; the cast there needs Tag to still hold a
            // ResizeMode.
            Tag = Application.Current.MainWindow.ResizeMode;


            this.InitializeComponent ();

            this.Unloaded += OnUnloaded;

        }

        private void OnUnloaded (object sender, RoutedEventArgs routedEventArgs)
        {
            // Detaching first makes the restore run once per page instance.
            this.Unloaded -= OnUnloaded;
            Application.Current.MainWindow.ResizeMode = (ResizeMode)Tag;
        }

        private void GoToSignupPage ()
        {
            // Null is passed as the navigation argument.
            NavigationExtensions.NavigateTo<FreeTrialSignupPage> (NavigationService, null);
        }

        private void GoToLoginPage ()
        {
            NavigationExtensions.NavigateTo<WorkspaceSelectionPage> (NavigationService, null);
        }

        private void Wizard_OnFinishClick (object sender, RoutedEventArgs e)
        {
            GoToSignupPage();
        }

        private void Wizard_OnCancelClick (object sender, RoutedEventArgs e)
        {
            GoToLoginPage();
        }

        private void Indicator_OnLeftMouseButtonUp (object sender, MouseButtonEventArgs e)
        {
            var indicator = sender as FrameworkElement;

            if (indicator == null) {
                return;
            }

            var frame = indicator.Parent as Panel;

            if (frame == null) {
                return;
            }

            // The clicked indicator's position among its siblings becomes the slide index, so
            // indicator order must match slide order.
            var newSelectedIndex = frame.Children.IndexOf (indicator);

            var selector = Slider.ContentTransitionSelector;

            if (selector != null) {
                // Moving forward, e.g. from 1 to 3, slides LeftToRight; clicking the current or an
                // earlier indicator slides RightToLeft.
                if (Slider.SelectedIndex < newSelectedIndex) {
                    selector.Direction = SlideDirection.LeftToRight;
                } else {
                    selector.Direction = SlideDirection.RightToLeft;
                }
            }

            // Set after the direction so the transition uses it.
            Slider.SelectedIndex = newSelectedIndex;
        }
    }
}
