using DorlaTor.Core.Ipc.Model.Wifi;
using System.Threading.Tasks;

namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Wi-Fi scan results.
/// </summary>
public interface IWifiScannerSvc
{
    List<WifiAccessPoint> GetAccessPoints();

    Task<List<WifiAccessPoint>> GetAccessPointsAsync();

    string GetWifiMacAddress();

    string GetConnectedSsid();
}
