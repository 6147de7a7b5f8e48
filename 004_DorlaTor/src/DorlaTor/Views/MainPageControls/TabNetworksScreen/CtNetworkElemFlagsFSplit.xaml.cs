/*
 * A UserControl with no members besides the constructor, which calls InitializeComponent to load
 * its XAML.
 */
using System.Windows.Controls;

namespace DorlaTor.Views.MainPageControls.TabNetworksScreen
{
    /// <summary>
    /// Interaction logic for CtNetworkElemFlagsFSplit.xaml
    /// </summary>
    public partial class CtNetworkElemFlagsFSplit : UserControl
    {
        public CtNetworkElemFlagsFSplit()
        {
            InitializeComponent();
        }
    }
}
