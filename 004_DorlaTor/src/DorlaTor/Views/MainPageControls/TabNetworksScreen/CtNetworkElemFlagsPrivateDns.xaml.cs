/*
 * Nothing but a constructor that loads the XAML layout; all visuals of this control are declared
 * there.
 */
using System.Windows.Controls;

namespace DorlaTor.Views.MainPageControls.TabNetworksScreen
{
    /// <summary>
    /// Interaction logic for CtNetworkElemFlagsPrivateDns.xaml
    /// </summary>
    public partial class CtNetworkElemFlagsPrivateDns : UserControl
    {
        public CtNetworkElemFlagsPrivateDns()
        {
            InitializeComponent();
        }
    }
}
