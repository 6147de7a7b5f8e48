/*
 * Code-behind for a screen-level UserControl; its constructor only calls InitializeComponent, so
 * all of its content is declared in XAML.
 */
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight.Messaging;
using DorlaTor.Languages;
using DorlaTor.SkinManagement;

namespace DorlaTor.Views.MainPageControls.TabNetworksScreen
{
    /// <summary>
    /// Interaction logic for UcNetworksScreen.xaml
    /// </summary>
    public partial class UcNetworksScreen : UserControl
    {
        public UcNetworksScreen()
        {
            InitializeComponent();
        }
    }
}
