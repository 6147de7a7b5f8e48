/*
 * Code-behind with no members beyond a constructor that loads the XAML layout, which defines
 * everything this control shows on screen.
 */
using System.Windows;
using System.Windows.Media.Animation;
using GalaSoft.MvvmLight.Messaging;
using DorlaTor.Languages;

namespace DorlaTor.Views.MainPageControls.TabHomeScreen
{
    /// <summary>
    /// Interaction logic for CtInternetUnavailableMode.xaml
    /// </summary>
    public partial class CtInternetUnavailableMode
    {
        public CtInternetUnavailableMode()
        {
            InitializeComponent();
        }
    }
}
