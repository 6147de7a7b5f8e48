/*
 * Its only code is the constructor, which loads the XAML layout.
 */
using System.Windows.Controls;

namespace DorlaTor.Views.MainPageControls.TabNetworksScreen
{
    /// <summary>
    /// Interaction logic for CtNetworksList.xaml
    /// </summary>
    public partial class CtNetworksList : UserControl
    {
        public CtNetworksList()
        {
            InitializeComponent();
        }
    }
}
