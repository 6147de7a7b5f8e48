/*
 * Reports, as this object's identifier, the SSID of the first access point the scanner marks as
 * connected, or null when none is connected.
 */
using Identification;
using DorlaTor.Core.Ipc.Model.Wifi;
using DorlaTor.Core.Ipc.Service;
using System.Linq;

namespace WifiScanning
{
    public class ConnectedSsidProvider : IIdentifiable
    {
        private readonly IWifiScannerSvc wifiScanner;

        public ConnectedSsidProvider(IWifiScannerSvc wifiScannerSvc)
        {
            wifiScanner = wifiScannerSvc ?? throw new System.ArgumentNullException("wifiScannerSvc");
        }

        public string GetIdentifier()
        {
            return wifiScanner.GetAccessPoints().FirstOrDefault((WifiAccessPoint ap) => ap.IsConnected)?.SSID;
        }
    }
}
