/*
 * Pop-up list of locations whose data context is the main page view model; picking one runs its
 * SelectAndConnect command and closes the window. The window also closes on Enter, and a short
 * while after it loses activation. If that leaves neither its owner active nor another such window
 * open, it closes quick access through AppShell. Creation and closing are logged with a
 * description of the current window state.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using NLog;
using DorlaTor.ViewModel;
using App.Shell;
using WindowDiagnostics;

namespace DorlaTor.Views.QuickAccess
{
    /// <summary>
    /// Interaction logic for NetworksWindow.xaml
    /// </summary>
    public partial class NetworksWindow : Window
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        // The list shown (lstNetworks binds to it), registered under this window's Networks.
        public static readonly DependencyProperty NetworksProperty =
            DependencyProperty.Register(nameof(Networks), typeof(IEnumerable<LocationVm>),
                typeof(NetworksWindow), new PropertyMetadata(null));

        public IEnumerable<LocationVm> Networks
        {
            get => (IEnumerable<LocationVm>)GetValue(NetworksProperty);
            set => SetValue(NetworksProperty, value);
        }

        public NetworksWindow()
        {
            // The data context is set before InitializeComponent, so the XAML bindings resolve
            // against the main page view model from the start.
            var vm = WpfApplication.GetInstance().GetAppSettings().MainPageVm;
            this.DataContext = vm;
            InitializeComponent();
            // Replaces any earlier handler on the list; each click both starts the connection and
            // dismisses this window.
            lstNetworks.OnLocationClicked = loc =>
            {
                vm.SelectAndConnect.Execute(loc);
                this.Close();
            };
            _logger.Info($"Networks window created. {WindowStateReader.DescribeWindowState()}");
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            _logger.Info($"Networks window closed. {WindowStateReader.DescribeWindowState()}");
        }

        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);

            // The 100 ms delay lets activation settle before checking where it went; any exception
            // in this sequence is swallowed, so deactivation never raises.
            this.Dispatcher.Invoke(async () =>
            {
                await Task.Delay(100);
                try
                {
                    this.Close();
                    // If activation moved back to the owner, quick access stays open.
                    if(this.Owner.IsActive)
                    {
                        return;
                    }

                    // Any other list window still registered with the application also keeps quick
                    // access open.
                    foreach (Window w in Application.Current.Windows)
                    {
                        if (w is NetworksWindow)
                        {
                            return;
                        }
                    }

                    AppShell.CloseQuickAccess();
                }
                catch
                {

                }
            });
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            if (e.Key == Key.Enter)
            {
                Close();
            }
        }
    }
}
