/*
 * Code-behind that only loads this user control's XAML-defined content through InitializeComponent
 * in the constructor.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorlaTor.Views.MainPageControls
{
    /// <summary>
    /// Interaction logic for SetingsProtocolControl.xaml
    /// </summary>
    public partial class SetingsProtocolControl : UserControl
    {
        public SetingsProtocolControl()
        {
            InitializeComponent();
        }
    }
}
