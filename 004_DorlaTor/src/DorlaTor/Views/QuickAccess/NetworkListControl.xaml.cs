/*
 * Shows a sliding page of at most seven entries from the bound Networks sequence, starting at
 * Position, and lets the user move that page one entry at a time. The mouse wheel and the up and
 * down buttons all go through up and down. These change Position and rebuild VisibleNetworks
 * through updateNetworks. Holding a button also starts a repeat timer. A click on an entry passes
 * its button's Tag to the OnLocationClicked callback set by the host.
 */
using System;
using DorlaTor.ViewModel;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using NotifySuspension;

namespace DorlaTor.Views.QuickAccess
{
    /// <summary>
    /// User Control used to display a scrollable list of networks, 7 at a time, and select the next one to connect
    /// </summary>
    public partial class NetworkListControl : UserControl
    {
        /// <summary>
        /// Every assignment to Networks, including the first, rebuilds the visible page through
        /// OnNetworksChanged.
        /// </summary>
        public static readonly DependencyProperty NetworksProperty =
            DependencyProperty.Register(nameof(Networks), typeof(IEnumerable<LocationVm>), typeof(NetworkListControl), new PropertyMetadata(null, OnNetworksChanged));

        public IEnumerable<LocationVm> Networks
        {
            get => (IEnumerable<LocationVm>)GetValue(NetworksProperty);
            set => SetValue(NetworksProperty, value);
        }

        /// <summary>
        /// Set by the owning window and called with the clicked entry, or with null if the button's
        /// Tag is not a LocationVm.
        /// </summary>
        public Action<LocationVm> OnLocationClicked;
        private DispatcherTimer _timer;
        /// <summary>
        /// Direction of the hold-to-repeat timer: true scrolls down, false scrolls up.
        /// </summary>
        private bool _timerDown;
        /// <summary>
        /// Index in Networks of the first visible entry; up and down only move it within 0 to Count
        /// minus 7.
        /// </summary>
        private int _position;
        public int Position
        {
            get => _position;
            set => _position = value;
        }

        private NotifySuspendableCollection<LocationVm> _visibleNetworks;
        public NotifySuspendableCollection<LocationVm> VisibleNetworks
        {
            get => _visibleNetworks;
            set => _visibleNetworks = value;
        }
        public NetworkListControl()
        {
            _visibleNetworks = new NotifySuspendableCollection<LocationVm>();
            InitializeComponent();
            _timer = new DispatcherTimer();
            _timer.Tick += this.timerTick;
            // Rebuilds once the control is loaded, so the page and the button states reflect
            // whatever Networks holds by then.
            Loaded += (a, b) => this.onNetworksChanged();
        }

        private void timerTick(object sender, EventArgs e)
        {
            if (_timerDown)
            {
                down();
            }
            else
            {
                up();
            }
            // The first tick comes after the 300 ms set on mouse down; from then on a held button
            // repeats every 50 ms.
            _timer.Interval = new TimeSpan(0, 0, 0, 0, 50);
        }

        private static void OnNetworksChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            NetworkListControl instance = d as NetworkListControl;
            instance.onNetworksChanged();
        }

        private void onCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            updateNetworks();
        }

        private void onNetworksChanged()
        {
            updateNetworks();
        }

        /// <summary>
        /// Refills VisibleNetworks with the entries from Position to Position+6 while notifications
        /// are suspended, then sets the buttons. With 10 networks and Position 3, entries 3 to 9
        /// are shown, up is enabled, and down is not, since 3 &lt; 10 - 7 is false.
        /// </summary>
        private void updateNetworks()
        {
            try
            {
                VisibleNetworks.SuspendNotifications();
                VisibleNetworks.Clear();

                // The return still runs the finally block but skips the button updates below, so
                // with a null Networks the buttons keep their last state.
                if (Networks == null) return;

                foreach (var vm in Networks.Skip(Position).Take(7))
                {
                    VisibleNetworks.Add(vm);
                }
            }
            finally
            {
                VisibleNetworks.ResumeNotifications();
            }
            btnUp.IsEnabled = Position > 0;

            btnDown.IsEnabled =
                Position < Networks?.Count() - 7;

            // When every entry fits on one page, both buttons are Hidden rather than Collapsed, so
            // the layout keeps their space.
            btnDown.Visibility = btnUp.Visibility = btnUp.IsEnabled || btnDown.IsEnabled ? Visibility.Visible : Visibility.Hidden;
        }

        private void up()
        {
            if (Networks == null) return;

            if (Position > 0)
            {

                Position--;
                updateNetworks();
            }
        }

        private void down()
        {
            if (Networks == null) return;
            // Same bound as the down button's enabled state, so a step never moves Position past
            // Count minus 7.
            if (Position < Networks?.Count() - 7)
            {
                Position++;
                updateNetworks();
            }
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);

            // A negative Delta means the wheel turned toward the user; each event moves one entry
            // whatever its magnitude.
            if (e.Delta < 0)
            {
                down();
                return;
            }

            if (e.Delta > 0)
            {
                up();
            }
        }

        private void btnUp_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // Scrolls once at once; the timer then repeats the step until a mouse-up stops it.
                up();
                _timerDown = false;
                _timer.Interval = new TimeSpan(0, 0, 0, 0, 300);
                _timer.Start();
            }
        }

        private void NetworkButton_Click(object sender, RoutedEventArgs e)
        {
            OnLocationClicked?.Invoke((sender as Button).Tag as LocationVm);
        }

        private void btnDown_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                down();
                _timerDown = true;
                _timer.Interval = new TimeSpan(0, 0, 0, 0, 300);
                _timer.Start();
            }
        }

        private void btnUpDown_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Stops the repeat started by either mouse-down handler, since both share the one
            // timer.
            _timer.Stop();
        }
    }
}
