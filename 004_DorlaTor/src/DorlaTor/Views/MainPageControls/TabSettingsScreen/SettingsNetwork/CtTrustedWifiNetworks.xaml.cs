/*
 * The constructor loads the XAML-defined layout, and the class adds no properties, handlers or
 * other state.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorlaTor.Views.MainPageControls.TabSettingsScreen.SettingsNetwork
{
    /// <summary>
    /// Interaction logic for CtTrustedWifiNetworks.xaml
    /// </summary>
    public partial class CtTrustedWifiNetworks : UserControl
    {
        public CtTrustedWifiNetworks()
        {
            InitializeComponent();
        }
    }
}
