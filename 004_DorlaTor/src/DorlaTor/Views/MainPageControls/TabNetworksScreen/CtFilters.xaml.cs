/*
 * UserControl whose code-behind only runs InitializeComponent, leaving its layout and any bindings
 * to be defined in the XAML.
 */
using System.Windows.Controls;
using DorlaTor.Views.MainPageControls.TabSettingsScreen.SettingsNetwork;

namespace DorlaTor.Views.MainPageControls.TabNetworksScreen
{
    /// <summary>
    /// Interaction logic for CtFilters.xaml
    /// </summary>
    public partial class CtFilters : UserControl
    {
        public CtFilters()
        {
            InitializeComponent();
        }
    }
}
