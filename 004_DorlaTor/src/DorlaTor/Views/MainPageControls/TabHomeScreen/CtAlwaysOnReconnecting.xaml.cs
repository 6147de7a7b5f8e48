/*
 * Holds no logic of its own: the constructor just builds the element tree declared in the matching
 * XAML file and returns.
 */
using System.Windows;
using System.Windows.Media.Animation;
using GalaSoft.MvvmLight.Messaging;

namespace DorlaTor.Views.MainPageControls.TabHomeScreen
{
    /// <summary>
    /// Interaction logic for CtAlwaysOnReconnecting.xaml
    /// </summary>
    public partial class CtAlwaysOnReconnecting
    {
        public CtAlwaysOnReconnecting()
        {
            InitializeComponent();
        }
    }
}
