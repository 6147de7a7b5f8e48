/*
 * Code-behind whose single constructor builds the XAML-declared content and adds nothing else.
 */
using System.Windows.Controls;

namespace DorlaTor.Views.MainPageControls.TabNetworksScreen
{
    /// <summary>
    /// Interaction logic for CtNetworkElemFlagsFDns.xaml
    /// </summary>
    public partial class CtNetworkElemFlagsFDns : UserControl
    {
        public CtNetworkElemFlagsFDns()
        {
            InitializeComponent();
        }
    }
}
