/*
 * Code-behind for a settings window that exposes bindable properties raising PropertyChanged,
 * positions itself beside the main window, and tracks VPN connection state through the MvvmLight
 * messenger. The constructor registers for ConnectionStateMessage and applies the current state at
 * once. After that, each message rewrites the protocols tab title and whether protocol selection
 * is enabled. Closing unregisters the window and calls Unsubscribe on a SettingsViewModel data
 * context. A click counter, reset by a timer, reveals developer options after repeated quick
 * clicks.
 */
using System;
using GalaSoft.MvvmLight.Messaging;
using DorlaTor.ViewModel;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace DorlaTor.Views
{
    public partial class SettingsWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Incremented on the UI thread and reset to zero by the timer callback on a thread-pool
        /// thread, which is why both writes use Interlocked.
        /// </summary>
        private int numDevOptionsRequestCliks;
        /// <summary>
        /// Created with Timeout.Infinite for both times, so it stays idle until the first click
        /// arms it as a single-shot countdown.
        /// </summary>
        private readonly Timer devOptsRequestClicksResetTimer;
        private ObservableCollection<ProtocolDescription> _mProtocols;
        private Visibility _devOptsVisibility;
        private bool _mProtocolsSelectionEnabled;
        private string _mProtocolsTabContentTitle;

        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<ProtocolDescription> Protocols 
        { 
            get => _mProtocols;
            set
            {
                if (_mProtocols == value) return;
                _mProtocols = value;
                OnPropertyChanged(nameof(Protocols));
            }
        }

        public Visibility DevOptsVisibility
        {
            get => _devOptsVisibility;
            set
            {
                if (Equals(_devOptsVisibility, value)) return;
                _devOptsVisibility = value;
                OnPropertyChanged(nameof(DevOptsVisibility));
            }
        }

        public bool ProtocolsSelectionEnabled
        {
            get => _mProtocolsSelectionEnabled;
            set
            {
                if (Equals(_mProtocolsSelectionEnabled, value)) return;
                _mProtocolsSelectionEnabled = value;
                OnPropertyChanged(nameof(ProtocolsSelectionEnabled));
            }
        }

        public string ProtocolsTabContentTitle
        {
            get => _mProtocolsTabContentTitle;
            set
            {
                if (string.Equals(_mProtocolsTabContentTitle, value)) return;
                _mProtocolsTabContentTitle = value;
                OnPropertyChanged(nameof(ProtocolsTabContentTitle));
            }
        }

        public SettingsWindow()
        {
            // Visibility's default value is Visible, so without this line the developer options
            // would start out shown.
            DevOptsVisibility = Visibility.Collapsed;
            InitializeComponent();
            MouseLeftButtonUp += SettingsWnd_OnMouseLeftButtonUp;
            devOptsRequestClicksResetTimer = new Timer(ResetDevOptsClicks, null, Timeout.Infinite, Timeout.Infinite);

            Messenger.Default.Register<ConnectionStateMessage>(this, OnVpnConnectionStatusChanged);
            // Registration only delivers later messages, so the current state is read directly to
            // set the initial title and enabled flag.
            SetProtocolsVisisbility(WpfApplication.Current.Settings.MainPageVm.ConnectionState);
        }

        protected override void OnRender(System.Windows.Media.DrawingContext drawingContext)
        {
            var windowOwner = Application.Current.MainWindow;
            // Centres the window vertically on the main window. For example, a main window 600
            // high and this window 400 high give an offset of 100.
            var heightOffset = (windowOwner.Height - ActualHeight) / 2;
            Top = windowOwner.Top + heightOffset;
            // Prefers the left side with a 10 px gap. If the owner's Left is 200 and this window
            // is 300 wide, x is -110, so the window goes 10 px right of the owner instead.
            var x = windowOwner.Left - ActualWidth - 10;
            if (x < 0)
                x = windowOwner.Left + windowOwner.Width + 10;
            Left = x;

            base.OnRender(drawingContext);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Drops every messenger registration for this window so no state message reaches it
            // after it closes.
            Messenger.Default.Unregister(this);
            (DataContext as SettingsViewModel)?.Unsubscribe();
            base.OnClosing(e);
        }

        private void CloseWindow(object sender,MouseButtonEventArgs e)
        {
            Close();
        }

        private void SettingsWnd_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!TabWifiSec.IsSelected) return;
            // Returns when no text box has focus or when the click landed on the focused box
            // itself. Otherwise focus moves off it to the tab.
            if (!(FocusManager.GetFocusedElement(this) is TextBox focused) || focused.IsMouseOver) return;
            FocusManager.SetFocusedElement(this, TabWifiSec);
        }

        private void TextBoxSsid_KeyEnterUpdate(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            var tBox = (TextBox)sender;
            var textProperty = TextBox.TextProperty;
            // The expression is null when Text has no binding. In that case Enter neither commits
            // anything nor moves focus.
            var expression = BindingOperations.GetBindingExpression(tBox, textProperty);
            if (expression != null)
            {
                expression.UpdateSource(); // engage ViewModel property setter.

                // Moving focus to the tab after committing takes keyboard focus out of the edited
                // box.
                FocusManager.SetFocusedElement(this, TabWifiSec);
            }
                
        }

        /// <summary>
        /// A click on an SSID's text box selects its row, which the text box would otherwise swallow.
        /// </summary>
        private void SsidListboxItem_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            ((ListBoxItem)sender).IsSelected = true;
        }

        private void TextboxSsid_OnLoaded(object sender, RoutedEventArgs e)
        {
            var ssidTextBox = (TextBox)sender;
            // Read-only SSID boxes are left unfocused. Only editable ones receive focus when they
            // load.
            if (!ssidTextBox.IsReadOnly)
                ssidTextBox.Focus();
        }

        public void OpenProtocolsTab()
        {
            TabProtocols.IsSelected = true;
        }

        private void EnableDevOptions(object sender, MouseButtonEventArgs e)
        {
            // The check runs before the increment. Four clicks, each within 2 s of the last, raise
            // the count to 4, and the fifth shows the options. A longer pause lets the timer reset
            // the count to 0.
            if (numDevOptionsRequestCliks >= 4)
            {
                DevOptsVisibility = Visibility.Visible;
                return;
            }

            Interlocked.Increment(ref numDevOptionsRequestCliks);
            // Each click restarts the 2 s countdown, so the count only resets after a pause in
            // clicking.
            devOptsRequestClicksResetTimer.Change(2000, Timeout.Infinite);
        }

        private void ResetDevOptsClicks(object state)
        {
            Interlocked.Exchange(ref numDevOptionsRequestCliks, 0);
        }

        private void OnVpnConnectionStatusChanged(ConnectionStateMessage msg)
        {
            SetProtocolsVisisbility(msg.ConnectionState);
        }

        private void SetProtocolsVisisbility(VPNConnectionState state)
        {
            // Only Disconnected enables selection. Every other state shows the locked title.
            if (state == VPNConnectionState.Disconnected)
            {
                ProtocolsTabContentTitle = "Select a VPN Protocol:";
                ProtocolsSelectionEnabled = true;
                return;
            }

            
            ProtocolsTabContentTitle = "Protocol can be changed only when VPN is not connected.";
            ProtocolsSelectionEnabled = false;
        }

        private void TabGeneral_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // MinHeight only ever grows, to the largest actual height seen, so the control never
            // shrinks below it.
            TabControl.MinHeight = Math.Max(TabControl.MinHeight, TabControl.ActualHeight);
        }

        public virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
