/*
 * Code-behind whose constructor only calls InitializeComponent, so the control's content and
 * behaviour come entirely from its XAML half.
 */
using System.Windows;
using System.Windows.Media.Animation;
using GalaSoft.MvvmLight.Messaging;

namespace DorlaTor.Views.MainPageControls.TabHomeScreen
{
    /// <summary>
    /// Interaction logic for CtAirplaneMode.xaml
    /// </summary>
    public partial class CtAirplaneMode
    {
        public CtAirplaneMode()
        {
            InitializeComponent();
        }
    }
}
