/*
 * Code-behind for a sign-up page with two jobs. It shows a watermark while the password box is
 * empty. Once the view model reports IsOnContinueView as true, it changes which children of
 * PageRoot are visible. Each child opts into the continue view through the ShownOnContinueView
 * attached property, which defaults to false.
 */
using System;
using System.ComponentModel;
using DorlaTor.ViewModel;
using System.Windows;
using System.Windows.Controls;
using DorlaTor.Helpers;

namespace DorlaTor.Views
{
    /// <summary>
    /// Interaction logic for FreeTrialSignupPage.xaml
    /// </summary>
    public partial class FreeTrialSignupPage : Page
    {
        public static readonly DependencyProperty ShownOnContinueViewProperty =
            DependencyProperty.RegisterAttached("ShownOnContinueView", typeof(bool), typeof(FreeTrialSignupPage));
     
        public static bool GetShownOnContinueView(DependencyObject obj)
        {
            return (bool)obj.GetValue(ShownOnContinueViewProperty);
        }
     
        public static void SetShownOnContinueView(DependencyObject obj, bool value)
        {
            obj.SetValue(ShownOnContinueViewProperty, value);
        }
     
        public FreeTrialSignupPage()
        {
            Application.Current.MainWindow.SizeToContent = SizeToContent.WidthAndHeight;
            InitializeComponent();
     
            PasswordBox.PasswordChanged += PasswordBoxOnPasswordChanged;
            // Only a DataContext that is already set when InitializeComponent returns gets
            // subscribed; one assigned later is not watched.
            var notifyPropertyChanged = DataContext as INotifyPropertyChanged;
            if (notifyPropertyChanged != null)
            {
                notifyPropertyChanged.PropertyChanged += OnDataContextPropertyChanged;
            }
            EmailTextBox.Focus();
        }
     
        private void OnDataContextPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(FreeTrialSignupVm.IsOnContinueView))
                return;
     
            var viewmodel = sender as FreeTrialSignupVm;
            if (viewmodel != null && viewmodel.IsOnContinueView)
                SwitchToContinueView();
        }
     
        private void PasswordBoxOnPasswordChanged(object sender, RoutedEventArgs routedEventArgs)
        {
            // Any typed character hides the watermark. Clearing the box removes the local value,
            // so the watermark's default or styled visibility applies again.
            if (PasswordBox.SecurePassword.Length > 0)
            {
                PasswordBox.SetValue(Watermark.VisibilityProperty, Visibility.Hidden);
                return;
            }
     
            PasswordBox.ClearValue(Watermark.VisibilityProperty);
        }
     
        private void SwitchToContinueView()
        {
            // BeginInvoke runs the update on the page's UI thread even if the view model raises
            // PropertyChanged from another thread. Children without the flag become Hidden, not
            // Collapsed, so they keep their layout space. Nothing reverts this if the flag later
            // turns false.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (UIElement element in PageRoot.Children)
                {
                    var isForContinueView =
                        (bool)element.GetValue(ShownOnContinueViewProperty);
     
                    element.Visibility = isForContinueView ? Visibility.Visible : Visibility.Hidden;
                }
            }));
        }
    }
}
