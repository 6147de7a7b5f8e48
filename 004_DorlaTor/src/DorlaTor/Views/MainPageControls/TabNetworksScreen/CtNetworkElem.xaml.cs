/*
 * Control that adds one bindable boolean, IsChecked, which defaults to false; everything else it
 * shows comes from its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorlaTor.Views.MainPageControls.TabNetworksScreen
{
    /// <summary>
    /// Interaction logic for CtNetworkElem.xaml
    /// </summary>
    public partial class CtNetworkElem : UserControl
    {
        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register(
            "IsChecked", typeof (bool), typeof (CtNetworkElem), new UIPropertyMetadata(default(bool)));

        /// <summary>
        /// WPF bindings and styles set this value through SetValue directly, bypassing the wrapper,
        /// so it must stay a plain pass-through.
        /// </summary>
        public bool IsChecked
        {
            get { return (bool) GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }

        public CtNetworkElem()
        {
            InitializeComponent();
        }
    }
}
