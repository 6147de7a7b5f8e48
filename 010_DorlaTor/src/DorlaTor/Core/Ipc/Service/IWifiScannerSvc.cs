using DorlaTor.Core.Ipc.Model.Wifi;
using System;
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

    /// <summary>Whether the device is on Wi-Fi now.</summary>
    WifiStatus CurrentWifiStatus { get; }

    /// <summary>Raised in the service when the device joins or leaves a Wi-Fi network.</summary>
    event EventHandler<WifiStatusEventArgs> ConnectionStatusChanged;
}
