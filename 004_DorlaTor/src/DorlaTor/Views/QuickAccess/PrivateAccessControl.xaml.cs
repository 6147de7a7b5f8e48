/*
 * Code-behind that only loads the control's XAML layout and sets no data context of its own.
 */
using System.Windows.Controls;
using DorlaTor.ViewModel;

namespace DorlaTor.Views.QuickAccess
{
    /// <summary>
    /// Interaction logic for PrivateAccessControl.xaml
    /// </summary>
    public partial class PrivateAccessControl : UserControl
    {
        public PrivateAccessControl()
        {
            InitializeComponent();
        }
    }
}
