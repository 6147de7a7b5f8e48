/*
 * Drives a WPF top bar with a settings icon, a popup menu of actions, and a back-navigation mode.
 * The menu items are built once in the constructor, and a click on the icon either goes back in
 * the main NavigationWindow or opens the popup, depending on ShowGoBackArrow. SettingsIcon.Tag is
 * the shared mark that the icon has opened the popup, and the popup's Closed handler clears it.
 * While loaded, the control listens to its owner window's move and resize so the popup stays under
 * the icon, and it detaches those handlers on unload.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using NLog;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.ViewModel;

namespace DorlaTor.Views
{
    public partial class TopBarControl
    {
        #region Private members

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly ObservableCollection<SettingsMenuItemVm> _menuItems;
        /// <summary>
        /// Hit area for icon clicks, in TopBar coordinates; UpdateSettingsIconClickRect rebuilds it
        /// before each test.
        /// </summary>
        private Rect settingsIconClickRect;
        /// <summary>
        /// Window whose LocationChanged and SizeChanged carry this control's handlers, kept so
        /// unload can detach them; null while nothing is subscribed.
        /// </summary>
        private Window _ownerWindow;

        #endregion

        #region Public properties

        public ObservableCollection<SettingsMenuItemVm> MenuItems
        {
            get { return _menuItems; }
        }

        /// <summary>
        /// Defaults to false; when true, icon clicks navigate back instead of opening the settings
        /// popup.
        /// </summary>
        public static readonly DependencyProperty ShowGoBackArrowProperty =
           DependencyProperty.Register("ShowGoBackArrow",
           typeof(Boolean),
           typeof(TopBarControl),
           new UIPropertyMetadata(false)
           );

        public bool ShowGoBackArrow
        {
            get { return (bool)GetValue(ShowGoBackArrowProperty); }
            set { SetValue(ShowGoBackArrowProperty, value); }
        }
        #endregion

        #region Constructor

        public TopBarControl()
        {
            // Built before InitializeComponent, so MenuItems already returns the full list when
            // the XAML is parsed.
            _menuItems = CreateMenuItems();
            InitializeComponent();
            this.Loaded += OnTopBarLoaded;
            this.Unloaded += OnTopBarUnloaded;
            this.SettingsPopup.Closed += OnSettingsPopupClosed;
            this.SettingsPopup.CustomPopupPlacementCallback = CustomPopupPlacementCallback;
        }

        /// <summary>
        /// Detaches every handler added by the constructor and by OnTopBarLoaded, including Loaded
        /// itself, and forgets the owner window.
        /// </summary>
        private void OnTopBarUnloaded(object sender, RoutedEventArgs e)
        {
            this.Loaded -= OnTopBarLoaded;
            this.Unloaded -= OnTopBarUnloaded;
            this.SettingsPopup.Closed -= OnSettingsPopupClosed;
            this.SettingsPopup.CustomPopupPlacementCallback = null;
            if (_ownerWindow != null)
            {
                _ownerWindow.LocationChanged -= OnOwnerWindowLocationChanged;
                _ownerWindow.SizeChanged -= OnOwnerWindowSizeChanged;
                _ownerWindow = null;
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Runs on load: the window handlers are added here and removed when the bar unloads.
        /// </summary>
        private void OnTopBarLoaded(object sender, RoutedEventArgs e)
        {
            // Window.GetWindow returns null when the control is not hosted in a window; then no
            // window handlers are added and _ownerWindow stays null.
            Window win = Window.GetWindow(this);
            if (win != null)
            {
                _ownerWindow = win;
                win.LocationChanged += OnOwnerWindowLocationChanged;
                win.SizeChanged += OnOwnerWindowSizeChanged;
            }
            UpdateSettingsIconClickRect();
        }

        private void OnOwnerWindowLocationChanged(object sender, EventArgs args)
        {
            // to update popup position
            double offset = this.SettingsPopup.HorizontalOffset;
            // Changing the offset and setting it straight back makes the popup recompute its
            // placement, since a WPF popup does not follow its owner window by itself; the net
            // offset is unchanged.
            this.SettingsPopup.HorizontalOffset = offset + 1;
            this.SettingsPopup.HorizontalOffset = offset;
        }

        private void OnOwnerWindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // to update popup position
            double offset = this.SettingsPopup.HorizontalOffset;
            // Same nudge as on a move, so a resize that shifts the icon also repositions the
            // popup.
            this.SettingsPopup.HorizontalOffset = offset + 1;
            this.SettingsPopup.HorizontalOffset = offset;
        }

        private void UpdateSettingsIconClickRect()
        {
            // The hit area is the icon grown by one icon size on each side, in TopBar coordinates.
            // A 16x16 icon at (100,10) gives a rect at (84,-6), 48x48. It is worked out again on
            // each click, so it follows later layout changes.
            var settingsIconRelativeLocation = this.SettingsIcon.TransformToVisual(this.TopBar)
                                   .Transform(new Point(0, 0));
            var x = (int)(settingsIconRelativeLocation.X - this.SettingsIcon.ActualWidth);
            var y = (int)(settingsIconRelativeLocation.Y - this.SettingsIcon.ActualHeight);
            settingsIconClickRect = new Rect(x, y,
                (int)(this.SettingsIcon.RenderSize.Width * 3),
                (int)(this.SettingsIcon.RenderSize.Height * 3));
        }

        private void OnSettingsIconClicked(object sender, MouseButtonEventArgs e)
        {
            UpdateSettingsIconClickRect();
            Point mousePos = e.GetPosition(TopBar);
            // Clicks that reach this handler but fall outside the enlarged hit area do nothing.
            if (!settingsIconClickRect.Contains(mousePos))
            {
                return;
            }
            if (ShowGoBackArrow)
            {
                // The hard cast throws InvalidCastException if the application's main window is
                // not a NavigationWindow; with an empty back stack nothing happens.
                var mainNavigationWindow = (NavigationWindow)System.Windows.Application.Current.MainWindow;
                if (mainNavigationWindow.CanGoBack)
                {
                    mainNavigationWindow.GoBack();
                }
            }
            else
            {
                // A set Tag means the icon already opened the popup: this click only clears the
                // mark and returns, so it does not open the popup again.
                if (this.SettingsIcon.Tag != null)
                {
                    this.SettingsIcon.Tag = null;
                    return;
                }
                this.SettingsIcon.Tag = new object();
                this.SettingsPopup.IsOpen = true;
            }
        }

        private void OnSettingsPopupClosed(object sender, EventArgs e)
        {
            // Clearing the mark on close lets the next icon click open the popup again.
            this.SettingsIcon.Tag = null;
        }

        
        /// <summary>
        /// Runs the selected menu item's command with a null parameter, and returns without action
        /// when the list is missing, nothing is selected, or the item has no command. The cast
        /// assumes every item is a SettingsMenuItemVm.
        /// </summary>
        private void Bd_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (this.SettingsList == null || this.SettingsList.SelectedItem == null)
            {
                return;
            }

            var clickCommand = ((SettingsMenuItemVm)this.SettingsList.SelectedItem).ClickCommand;
            if (clickCommand == null)
            {
                return;
            }

            clickCommand.Execute(null);
        }

        /// <summary>
        /// Returns one placement 5 units below the target's bottom edge and centred on it
        /// horizontally. For a 200-wide popup and a 16x16 target the point becomes (-92, 21). The
        /// incoming point is overwritten in both coordinates.
        /// </summary>
        private CustomPopupPlacement[] CustomPopupPlacementCallback(Size popupSize, Size targetSize, Point point)
        {
            point.Y = targetSize.Height + 5;
            point.X = -popupSize.Width / 2 + targetSize.Width / 2;
            return new[] { new CustomPopupPlacement(point, PopupPrimaryAxis.Horizontal) };
        }

        #endregion

        private static ObservableCollection<SettingsMenuItemVm> CreateMenuItems()
        {
            ObservableCollection<SettingsMenuItemVm> menuItems;
            // When WebApi.IsSmbWebApiUsed is true the list ends up with only Settings and Sign
            // Out. Otherwise the three browser links come first, for five items.
            if (WebApi.IsSmbWebApiUsed)
            {
                menuItems = new ObservableCollection<SettingsMenuItemVm>();
            }
            else
            {
                menuItems = new ObservableCollection<SettingsMenuItemVm>
                {
                    new SettingsMenuItemVm()
                        {
                            Text = "My Account",
                            ImagePath = "/Skin/images/topbar-menu-account.png",
                            ClickCommand = new Microsoft.Expression.Interactivity.Core.ActionCommand(() => AppUtil.OpenBrowserWindow(WebApi.AppConfig.MyAccountUrl))
                    },
                    new SettingsMenuItemVm()
                    {
                        Text = "Get Free Service",
                       ImagePath =
                            "/Skin/images/topbar-menu-freeservice.png",
                        ClickCommand = new Microsoft.Expression.Interactivity.Core.ActionCommand(() => AppUtil.OpenBrowserWindow(WebApi.AppConfig.InviteFriendsUrl))},
                    new SettingsMenuItemVm()
                    {
                        Text = "Upgrade",
                        ImagePath =
                           "/Skin/images/topbar-menu-upgrade.png",
                        ClickCommand = new Microsoft.Expression.Interactivity.Core.ActionCommand(() => AppUtil.OpenBrowserWindow(WebApi.AppConfig.UpgradeUrl))
                    }
                };
            }

            menuItems.Add(
                new SettingsMenuItemVm()
                {
                    Text = "Settings",
                    ImagePath =
                        "/Skin/images/topbar-menu-settings.png",
                    ClickCommand = new Microsoft.Expression.Interactivity.Core.ActionCommand(() =>
                    {
                        // Opens a modal settings window owned by the main window; ShowDialog
                        // blocks until it closes.
                        var settingsWindow = new SettingsWindow() { Owner = WpfApplication.Current.MainWindow};
                        settingsWindow.ShowDialog();
                    })});
            menuItems.Add(new SettingsMenuItemVm()
                    {
                        Text = "Sign Out",
                        ImagePath =
                            "/Skin/images/topbar-menu-logout.png",
                        ClickCommand = ViewModelLocator.MainVmStatic.SignOutCommand
                    });
            return menuItems;
        }
    }
}
