/*
 * The constructor only loads the markup, so any DataContext the control uses is inherited from or
 * set by its container.
 */
using System.Windows;
using System.Windows.Controls;
using NLog;
using DorlaTor.SkinManagement;
using DorlaTor.ViewModel;
using DorlaTor.ViewModel.Abstraction;
using DorlaTor.ViewModel.DependenciesManagers;

namespace DorlaTor.Views.QuickAccess
{
    /// <summary>
    /// Interaction logic for QuickAccessControl.xaml
    /// </summary>
    public partial class QuickAccessControl : UserControl
    {
        public QuickAccessControl()
        {
            InitializeComponent();
        }
    }
}
