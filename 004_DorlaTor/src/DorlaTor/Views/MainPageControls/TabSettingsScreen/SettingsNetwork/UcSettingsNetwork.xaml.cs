/*
 * Code-behind for a settings UserControl that only runs InitializeComponent; everything it
 * displays is described in its XAML file.
 */
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight.Messaging;
using DorlaTor.Languages;
using DorlaTor.SkinManagement;

namespace DorlaTor.Views.MainPageControls.TabSettingsScreen.SettingsNetwork
{
    /// <summary>
    /// Interaction logic for UcSettingsNetwork.xaml
    /// </summary>
    public partial class UcSettingsNetwork : UserControl
    {
        public UcSettingsNetwork()
        {
            InitializeComponent();
        }
    }
}
