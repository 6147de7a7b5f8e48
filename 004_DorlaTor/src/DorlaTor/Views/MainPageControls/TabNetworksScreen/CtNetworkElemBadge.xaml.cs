/*
 * Constructor-only code-behind: InitializeComponent creates the control's visual tree from its
 * XAML.
 */
using System.Windows.Controls;

namespace DorlaTor.Views.MainPageControls.TabNetworksScreen
{
    /// <summary>
    /// Interaction logic for CtNetworkElemBadge.xaml
    /// </summary>
    public partial class CtNetworkElemBadge : UserControl
    {
        public CtNetworkElemBadge()
        {
            InitializeComponent();
        }
    }
}
