/*
 * Constructor-only code-behind; the XAML file supplies the whole visual content of this control.
 */
using System.Windows.Controls;

namespace DorlaTor.Views.MainPageControls.TabNetworksScreen
{
    /// <summary>
    /// Interaction logic for CtNetworkElemStatus.xaml
    /// </summary>
    public partial class CtNetworkElemStatus : UserControl
    {
        public CtNetworkElemStatus()
        {
            InitializeComponent();
        }
    }
}
