/*
 * Carries no state or handlers; the constructor simply loads the layout declared in XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorlaTor.Views.MainPageControls.TabNetworksScreen
{
    /// <summary>
    /// Interaction logic for CtNetworkElemFlags.xaml
    /// </summary>
    public partial class CtNetworkElemFlags : UserControl
    {
        public CtNetworkElemFlags()
        {
            InitializeComponent();
        }
    }
}
