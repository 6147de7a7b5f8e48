namespace DorlaTor.Core.Ipc.Model.Wifi;

/// <summary>
/// Whether the device is connected to a Wi-Fi network.
/// </summary>
public enum WifiStatus
{
    Disconnected,
    Connected,

    // The same state under the other name the callers use.
    NotConnected = Disconnected,
}
