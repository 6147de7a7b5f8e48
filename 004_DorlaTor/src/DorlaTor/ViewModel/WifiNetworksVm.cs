/*
 * View model that exposes the Wi-Fi network names from WifiScanner.Instance as an observable list,
 * along with the currently selected name. Each property raises PropertyChanged only when its value
 * actually changes.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;


namespace DorlaTor.ViewModel
{
    public class WifiNetworksVm : INotifyPropertyChanged
    {
        private ObservableCollection<string> wifiNetworks;
        private string selectedWifiName;

        public WifiNetworksVm()
        {
            // Only the constructor assigns the list, so it holds the scanner's names as they were
            // at construction and nothing here refreshes it.
            WifiNetworks = new ObservableCollection<string>(WifiScanner.Instance.GetNetworkNames());
        }

        public ObservableCollection<string> WifiNetworks
        {
            get { return wifiNetworks; }
            private set
            {
                // Equals compares the collection by reference, so assigning the same instance
                // raises no event.
                if (Equals(WifiNetworks, value))
                    return;
                wifiNetworks = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(WifiNetworks)));
            }
        }

        public string SelectedWifiName
        {
            get { return selectedWifiName; }
            set
            {
                // Ordinal comparison, so names that differ only in letter case count as a change.
                if (string.Equals(selectedWifiName, value, StringComparison.Ordinal))
                    return;
                selectedWifiName = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(SelectedWifiName)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            PropertyChanged?.Invoke(this, eventArgs);
        }
    }
}
