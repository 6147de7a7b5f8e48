/*
 * Code-behind for a user control that only loads its XAML, with no properties, handlers or state.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorlaTor.Views.MainPageControls.TabSettingsScreen.SettingsNetwork
{
    /// <summary>
    /// Interaction logic for CtTrustedWifiElem.xaml
    /// </summary>
    public partial class CtTrustedWifiElem : UserControl
    {
        public CtTrustedWifiElem()
        {
            InitializeComponent();
        }
    }
}
