using System.Collections.Generic;
using System.Linq;
using DorlaTor.Core.Ipc.Service;

namespace DorlaTor
{
    /// <summary>
    /// The Wi-Fi networks around the device, as the service's last scan saw them (IWifiScannerSvc over the
    /// service hub's pipe).
    /// </summary>
    public class WifiScanner
    {
        public static WifiScanner Instance { get; } = new WifiScanner();

        /// <summary>
        /// The names (SSIDs) of the networks in range, each once; hidden networks (no name) are left out.
        /// </summary>
        public IEnumerable<string> GetNetworkNames()
        {
            IWifiScannerSvc scanner = WpfApplication.GetInstance().GetServiceHub().SvcClientFactory.Create<IWifiScannerSvc>();
            return scanner.GetAccessPoints().Select(accessPoint => accessPoint.SSID)
                .Where(ssid => !string.IsNullOrEmpty(ssid)).Distinct().ToList();
        }
    }
}
