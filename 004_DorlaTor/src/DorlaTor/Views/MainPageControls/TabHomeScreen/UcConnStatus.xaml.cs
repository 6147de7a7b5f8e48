/*
 * Plain UserControl whose only code loads its XAML layout in the constructor.
 */
using System.Windows.Controls;
using GalaSoft.MvvmLight.Messaging;
using DorlaTor.Languages;

namespace DorlaTor.Views.MainPageControls.TabHomeScreen
{
    public partial class UcConnStatus : UserControl
    {
        public UcConnStatus()
        {
            InitializeComponent();
        }
    }
}
