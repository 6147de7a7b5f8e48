using System.Threading.Tasks;
using AppHostContracts;
using DorlaTor.Core.Ipc.Service;

namespace DeviceContracts
{
    /// <summary>
    /// The settings page's source of the Wi-Fi network the device is connected to: the service's
    /// Wi-Fi scanner answers for the user.
    /// </summary>
    public class DeviceInfoProvider : IDeviceInfoProvider
    {
        private readonly IAppServices appServices;

        public DeviceInfoProvider(IAppServices appServices)
        {
            this.appServices = appServices;
        }

        /// <summary>The SSID of the connected Wi-Fi network; empty when there is none.</summary>
        public Task<string> GetDeviceIdAsync()
        {
            return Task.Run(() => appServices.SvcClientFactory.Create<IWifiScannerSvc>().GetConnectedSsid());
        }

        public bool IsAvailable()
        {
            return appServices.IpcClient.IsConnected;
        }
    }
}
