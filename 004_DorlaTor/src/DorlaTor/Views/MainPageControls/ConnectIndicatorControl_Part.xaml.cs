/*
 * Code-behind for a user control whose construction only loads its XAML-defined content through
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorlaTor.Views.MainPageControls
{
    /// <summary>
    /// Interaction logic for ConnectIndicatorControl_Part.xaml
    /// </summary>
    public partial class ConnectIndicatorControl_Part : UserControl
    {
        public ConnectIndicatorControl_Part()
        {
            InitializeComponent();
        }
    }
}
