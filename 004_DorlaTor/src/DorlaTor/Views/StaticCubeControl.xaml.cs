using System.Windows.Controls;

namespace DorlaTor.Views
{
    /// <summary>
    /// Interaction logic for StaticCubeControl.xaml
    /// </summary>
    public partial class StaticCubeControl : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML; the cube has no behaviour of its own here.
        /// </summary>
        public StaticCubeControl()
        {
            InitializeComponent();
        }
    }
}
