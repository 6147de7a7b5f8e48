/*
 * Code-behind that only loads this status control's XAML layout and sets no data context of its
 * own.
 */
using System.Windows.Controls;
using DorlaTor.ViewModel;

namespace DorlaTor.Views.QuickAccess
{
    /// <summary>
    /// Interaction logic for SwgStatusControl.xaml
    /// </summary>
    public partial class SwgStatusControl : UserControl
    {
        public SwgStatusControl()
        {
            InitializeComponent();
        }
    }
}
