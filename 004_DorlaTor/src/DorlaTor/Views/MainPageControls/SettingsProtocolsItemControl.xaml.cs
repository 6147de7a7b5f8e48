/*
 * A reusable settings item that exposes header, body, button and checked state as dependency
 * properties for its XAML to bind to, plus an ApplyChanges command. When that command runs, the
 * control passes its SelectedProtocolIndex to the ChangeProtocol command of the application's
 * shared settings page view model. The control keeps no protocol state of its own. The selection
 * is whatever index has been set or bound into SelectedProtocolIndex when the command executes.
 */
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight.Command;
using DorlaTor.Core.WebApiInterface;

namespace DorlaTor.Views.MainPageControls
{
    /// <summary>
    /// Interaction logic for SettingsProtocolsItemControl.xaml
    /// </summary>
    public partial class SettingsProtocolsItemControl : UserControl
    {
        public SettingsProtocolsItemControl()
        {
            // The command is created before InitializeComponent because ApplyChanges is a plain
            // property with no change notification. Bindings set up while the XAML loads read it
            // once, so assigning it afterwards would leave them holding null.
            this.ApplyChanges = new RelayCommand(OnApplyChanges);
            InitializeComponent();
        }

        /// <summary>
        /// Reads the settings page view model from the application settings on each call, so that
        /// view model must already be set, which SettingsScreenControl does in its constructor; if
        /// it is still null the call throws NullReferenceException. For example, with
        /// SelectedProtocolIndex at 2, ChangeProtocol.Execute receives the boxed int 2.
        /// </summary>
        private void OnApplyChanges()
        {
            WpfApplication.GetInstance().GetAppSettings().GetSettingsPage().ChangeProtocol.Execute(this.SelectedProtocolIndex);
        }

        public RelayCommand ApplyChanges { get; private set; }

        public bool IsChecked
        {
            get { return (bool)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }

        public string ControlHeader
        {
            get { return (string)GetValue(ControlHeaderProperty); }
            set { SetValue(ControlHeaderProperty, value); }
        }

        public string ControlBody
        {
            get { return (string)GetValue(ControlBodyProperty); }
            set { SetValue(ControlBodyProperty, value); }
        }

        public string ButtonText
        {
            get { return (string)GetValue(ButtonTextProperty); }
            set { SetValue(ButtonTextProperty, value); }
        }

        public object ButtonImage
        {
            get { return GetValue(ButtonImageProperty); }
            set { SetValue(ButtonImageProperty, value); }
        }

        public Thickness ButtonMargin
        {
            get { return (Thickness)GetValue(ButtonMarginProperty); }
            set { SetValue(ButtonMarginProperty, value); }
        }

        public int SelectedProtocolIndex
        {
            get { return (int)GetValue(SelectedProtocolIndexProperty); }
            set { SetValue(SelectedProtocolIndexProperty, value); }
        }

        public static readonly DependencyProperty ControlHeaderProperty =
            DependencyProperty.Register("ControlHeader", typeof(string), typeof(SettingsProtocolsItemControl), new PropertyMetadata());

        public static readonly DependencyProperty ControlBodyProperty =
            DependencyProperty.Register("ControlBody", typeof(string), typeof(SettingsProtocolsItemControl), new PropertyMetadata());

        public static readonly DependencyProperty IsCheckedProperty =
            DependencyProperty.Register("IsChecked", typeof(bool), typeof(SettingsProtocolsItemControl), new PropertyMetadata());

        public static readonly DependencyProperty ButtonTextProperty =
            DependencyProperty.Register("ButtonText", typeof(string), typeof(SettingsProtocolsItemControl), new PropertyMetadata());

        public static readonly DependencyProperty ButtonImageProperty =
            DependencyProperty.Register("ButtonImage", typeof(object), typeof(SettingsProtocolsItemControl), new PropertyMetadata());

        public static readonly DependencyProperty ButtonMarginProperty =
            DependencyProperty.Register("ButtonMargin", typeof(Thickness), typeof(SettingsProtocolsItemControl), new PropertyMetadata());

        public static readonly DependencyProperty SelectedProtocolIndexProperty =
            DependencyProperty.Register("SelectedProtocolIndex", typeof(int), typeof(SettingsProtocolsItemControl), new PropertyMetadata());
    }
}
