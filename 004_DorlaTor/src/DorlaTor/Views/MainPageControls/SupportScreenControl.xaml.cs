/*
 * Code-behind for the support screen; the constructor only loads the XAML, with no logic or state
 * of its own.
 */
using System.Windows;
using System.Windows.Controls;


namespace DorlaTor.Views.MainPageControls
{
    /// <summary>
    /// Interaction logic for SupportScreenControl.xaml
    /// </summary>
    public partial class SupportScreenControl : UserControl
    {
        public SupportScreenControl()
        {
            InitializeComponent();
        }
    }
}
