using System.Windows.Controls;

namespace DorlaTor.Views.MainPageControls.TabHomeScreen
{
    /// <summary>
    /// Interaction logic for UcAlwaysOn.xaml
    /// </summary>
    public partial class UcAlwaysOn : UserControl
    {
        public UcAlwaysOn()
        {
            // Builds the visual tree defined in the paired XAML file.
            InitializeComponent();
        }
    }
}
