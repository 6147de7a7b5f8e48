/*
 * Code-behind for a user control that only builds its XAML-defined content through
 * InitializeComponent in the constructor.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorlaTor.Views.MainPageControls
{
    /// <summary>
    /// Interaction logic for NetworksScreenControl.xaml
    /// </summary>
    public partial class NetworksScreenControl : UserControl
    {
        public NetworksScreenControl()
        {
            InitializeComponent();
        }
    }
}
