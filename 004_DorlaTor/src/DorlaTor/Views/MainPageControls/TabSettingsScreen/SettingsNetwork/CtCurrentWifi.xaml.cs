/*
 * Code-behind whose only logic is a click handler that runs CmdTrustCurrentSsid on the button's
 * SettingsPageVm.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorlaTor.Views.MainPageControls.TabSettingsScreen.SettingsNetwork
{
    /// <summary>
    /// Interaction logic for CtCurrentWifi.xaml
    /// </summary>
    public partial class CtCurrentWifi : UserControl
    {
        public CtCurrentWifi()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The click does nothing if the sender is not a Button, if its DataContext is some other
        /// type, or if the command is null.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            (((FrameworkElement)(sender as Button))?.DataContext as DorlaTor.ViewModel.SettingsPageVm)?.CmdTrustCurrentSsid?.Execute(null);
        }
    }
}
