/*
 * Code-behind for a user control that only loads its XAML-defined content through
 * InitializeComponent in the constructor.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorlaTor.Views.MainPageControls
{
    /// <summary>
    /// Interaction logic for SettingsGeneralControl.xaml
    /// </summary>
    public partial class SettingsGeneralControl : UserControl
    {
        public SettingsGeneralControl()
        {
            InitializeComponent();
        }
    }
}
