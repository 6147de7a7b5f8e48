/*
 * Code-behind for a page that shows server locations in two views: a grouped tab view
 * (LocationsTab) and a flat list (LocationsList) that a text filter narrows. While the page is
 * registered with the messenger, a LocationsChangingMessage blurs the views and shows a refreshing
 * label, and a LocationsChangedMessage refreshes both views, points the tray menu's grouped
 * location list at the tab's items and removes the blur. Connection state changes on the shared
 * MainPageVm also drive the blur and the connected overlay; that subscription is added when
 * LocationsTab loads and removed when it unloads. Handlers that may be called off the UI thread
 * re-post themselves to the page's Dispatcher first.
 */
namespace DorlaTor.Views
{
    using System;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Globalization;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;
    using System.Windows.Media.Effects;

    using GalaSoft.MvvmLight.Messaging;

    using NLog;

    using DorlaTor.ViewModel;

    using ConnectionState = DorlaTor.Core.Vpn.VPNConnectionState; // the state MainPageVm.ConnectionState holds

    /// <summary>
    /// Interaction logic for LocationPage.xaml
    /// </summary>
    public partial class LocationPage
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public LocationPage()
        {
            this.InitializeComponent();
            // OnDataContextPropertyChanged later casts this DataContext back to MainPageVm.
            this.DataContext = WpfApplication.OpenVpnSingleton.GetViewModelLocator().MainPageVm;

            // Each of these handlers detaches itself when it runs, so messenger registration
            // happens on the first Loaded and unregistration on the first Unloaded.
            this.PageRoot.Loaded += this.PageRootLoaded;
            this.PageRoot.Unloaded += this.PageRootUnloaded;
        }

        private void RefreshLocationsViews()
        {
            // Refreshing the views and re-applying the binding can reset the selection, so the
            // index is saved here and restored at the end.
            var index = this.LocationsTab.SelectedIndex;
            this.GetLocationcCollectionViewSource().View.Refresh();
            this.GetTabLocationcCollectionViewSource().View.Refresh();

            // Setting the same binding again makes the tab control rebuild its items from the
            // refreshed view.
            var bindingExpression = BindingOperations.GetBinding(this.LocationsTab, ItemsControl.ItemsSourceProperty);
            if (bindingExpression != null)
            {
                BindingOperations.SetBinding(this.LocationsTab, ItemsControl.ItemsSourceProperty, bindingExpression);
            }

            this.LocationsTab.SelectedIndex = index;
        }

        private void UpdateTrayMenuLocationList()
        {
            // If the tray icon, its context menu or the menu's ItemsSource is missing, there is
            // nothing to update.
            var apiItems = WpfApplication.OpenVpnSingleton.Icon?.ContextMenu?.ItemsSource;

            if (apiItems == null)
            {
                return;
            }

            // The location part of the tray menu is taken to be the first CollectionContainer
            // whose collection holds CollectionViewGroup entries; it is pointed at the tab's
            // ItemsSource so the tray shows the same grouping.
            var locationContainer = apiItems
                .OfType<CollectionContainer>()
                .FirstOrDefault(c => c.Collection.OfType<CollectionViewGroup>().Any());

            if (locationContainer != null)
            {
                locationContainer.Collection = this.LocationsTab.ItemsSource;
            }
        }

        private void PageRootLoaded(object sender, RoutedEventArgs e)
        {
            this.PageRoot.Loaded -= this.PageRootLoaded;
            // Both registrations are keyed on this page, so Unregister(this) removes them
            // together.
            Messenger.Default.Register<LocationsChangingMessage>(this, this.OnLocationsChanging);
            Messenger.Default.Register<LocationsChangedMessage>(this, this.OnLocationsChanged);
        }

        private void PageRootUnloaded(object sender, RoutedEventArgs e)
        {
            this.PageRoot.Unloaded -= this.PageRootUnloaded;
            Messenger.Default.Unregister(this);
        }

        private void OnLocationsChanging(LocationsChangingMessage changing)
        {
            // Messages can arrive on a background thread; the same handler is queued
            // asynchronously on the UI dispatcher with the same message.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new Action<LocationsChangingMessage>(this.OnLocationsChanging), new object[] { changing });
                return;
            }

            this.SetBlur(true);
            this.LabelRefreshing.Visibility = Visibility.Visible;
        }

        private void OnLocationsChanged(LocationsChangedMessage changed)
        {

            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new Action<LocationsChangedMessage>(this.OnLocationsChanged), new object[] { changed });
                return;
            }
            // The views are rebuilt before the tray menu is updated so the tray picks up the
            // freshly rebound ItemsSource.
            this.RefreshLocationsViews();
            this.UpdateTrayMenuLocationList();
            this.SetBlur(false);
            this.LabelRefreshing.Visibility = Visibility.Collapsed;
        }

        private void OnDataContextPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Only ConnectionState changes are handled; other properties return before any
            // dispatching.
            if (args.PropertyName != "ConnectionState")
            {
                return;
            }

            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(
                    new Action(() =>
                               this.OnDataContextPropertyChanged(sender, args)));
                return;
            }

            // A direct cast, so a DataContext of another type throws; only null is guarded.
            var vm = (MainPageVm)this.DataContext;
            if (vm == null)
            {
                return;
            }

            this.SetOverlays(vm.ConnectionState);
        }

        private void LocationsFilter_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            var tb = (TextBox)sender;

            // Any non-empty filter text swaps the tabs for the flat list, and empty text swaps
            // them back.
            if (!string.IsNullOrEmpty(tb.Text))
            {
                this.LocationsTab.Visibility = Visibility.Collapsed;
                this.LocationsList.Visibility = Visibility.Visible;
            }
            else
            {
                this.LocationsList.Visibility = Visibility.Collapsed;
                this.LocationsTab.Visibility = Visibility.Visible;
            }

            var src = this.GetLocationcCollectionViewSource();
            if (src == null)
            {
                return;
            }

            var culture = CultureInfo.InvariantCulture;
            // The predicate reads tb.Text when it runs, matching case-insensitive substrings: with
            // text "GER", a ListItemName "Germany" gives IndexOf 0, so it is kept. Items that are
            // not LocationVm, or have a null name, always pass.
            src.View.Filter = o =>
                {
                    var location = o as LocationVm;
                    var locationName = location?.ListItemName;

                    if (locationName == null)
                    {
                        return true;
                    }

                    return culture.CompareInfo.IndexOf(locationName, tb.Text, CompareOptions.IgnoreCase) >= 0;
                };
        }

        private CollectionViewSource GetLocationcCollectionViewSource()
        {
            // Returns the first CollectionViewSource in the list's resources, or null if there is
            // none.
            return this.LocationsList.Resources.Values.OfType<CollectionViewSource>().FirstOrDefault();
        }

        private CollectionViewSource GetTabLocationcCollectionViewSource()
        {
            return this.LocationsTab.Resources.Values.OfType<CollectionViewSource>().FirstOrDefault();
        }

        private void SetOverlays(ConnectionState connectionState)
        {
            // Only Connected blurs the views and shows connectedGrid; every other state hides the
            // grid, and Hidden keeps its layout space.
            var blur = connectionState == ConnectionState.Connected;
            this.SetBlur(blur);
            this.connectedGrid.Visibility = blur ? Visibility.Visible : Visibility.Hidden;
        }

        private void SetBlur(bool enable)
        {
            if (enable)
            {
                // A single BlurEffect instance with radius 30 is shared by all three controls.
                var blur = new BlurEffect { Radius = 30 };
                this.LocationsTab.Effect = blur;
                this.LocationsFilter.Effect = blur;
                this.LocationsList.Effect = blur;
            }
            else
            {
                this.LocationsTab.Effect = null;
                this.LocationsFilter.Effect = null;
                this.LocationsList.Effect = null;
            }
        }
        private void LocationsExpander_OnExpanded(object sender, RoutedEventArgs e)
        {
            this.SetExpandedLocationGroupVm(sender as Expander, true);
        }

        private void LocationsExpander_OnCollapsed(object sender, RoutedEventArgs e)
        {
            this.SetExpandedLocationGroupVm(sender as Expander, false);
        }

        private void SetExpandedLocationGroupVm(Expander expander, bool expanded)
        {
            // The Expander's DataContext is the group created by the collection view's grouping,
            // and its Name is used to find the matching group view model.
            var groupVm = (expander?.DataContext as CollectionViewGroup);
            if (groupVm?.Name == null)
            {
                return;
            }

            LocationGroupVm locationGroupVm = LocationGroups.FindByName(groupVm.Name.ToString());
            if (locationGroupVm == null)
            {
                return;
            }

            // Saving the state on the group view model keeps it with that group rather than with
            // the Expander.
            locationGroupVm.IsExpanded = expanded;
        }

        private void LocationsFilter_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Focus moves to the text box only when it already holds non-whitespace text.
            if(!String.IsNullOrWhiteSpace(LocationsFilterTextbox.Text))
            {
                this.LocationsFilterTextbox.Focus();
            }
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting the owner ties the dialog to the main window, and ShowDialog blocks until
            // the dialog closes.
            SettingsWindow window = new SettingsWindow
            {
                Owner = WpfApplication.OpenVpnSingleton.MainWindow
            };

            window.ShowDialog();
        }

        /// <summary>
        /// Runs once per load. It applies the current connection overlay, selects the first tab when there
        /// is one, and only then subscribes to connection state changes.
        /// </summary>
        private void LocationsTab_Loaded(object sender, RoutedEventArgs e)
        {
            // The handler is detached here and re-attached in LocationsTab_Unloaded, so it runs
            // once per load cycle and the PropertyChanged subscription is never added twice.
            this.LocationsTab.Loaded -= this.LocationsTab_Loaded;
            this.SetOverlays(WpfApplication.OpenVpnSingleton.GetViewModelLocator().MainPageVm.ConnectionState);

            if (this.LocationsTab.Items.Count > 0)
            {
                this.LocationsTab.SelectedIndex = 0;
            }

            var dataContextNotifier = this.DataContext as INotifyPropertyChanged;
            if (dataContextNotifier != null)
            {
                dataContextNotifier.PropertyChanged += this.OnDataContextPropertyChanged;
            }

            this.LocationsTab.Unloaded += this.LocationsTab_Unloaded;
        }

        private void LocationsTab_Unloaded(object sender, RoutedEventArgs e)
        {
            this.LocationsTab.Unloaded -= this.LocationsTab_Unloaded;

            var dataContextNotifier = this.DataContext as INotifyPropertyChanged;
            if (dataContextNotifier != null)
            {
                dataContextNotifier.PropertyChanged -= this.OnDataContextPropertyChanged;
            }

            // Re-arms the load handler so the next load subscribes again.
            this.LocationsTab.Loaded += this.LocationsTab_Loaded;
        }

        private void TabItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Re-applies the overlay for the current connection state after a tab click.
            this.SetOverlays(WpfApplication.OpenVpnSingleton.GetViewModelLocator().MainPageVm.ConnectionState);
        }

        private void GoBackBtnClick_Handler(object sender, RoutedEventArgs e)
        {
            WpfApplication.OpenVpnSingleton.GetMainWindow().GoBack();
        }

        private void ClearFilterText_Click(object sender, RoutedEventArgs e)
        {
            this.LocationsFilterTextbox.Text = string.Empty;
        }
    }
}
