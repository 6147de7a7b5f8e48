namespace DorlaTor.Core.Ipc.Model.Wifi;

/// <summary>
/// A Wi-Fi network seen by the last scan.
/// </summary>
public class WifiAccessPoint
{
    public string SSID { get; set; }

    public bool IsConnected { get; set; }

    public bool IsSecure { get; set; }

    public bool HasProfile { get; set; }

    public Dot11AuthAlgorithm AuthAlgorithm { get; set; }
}
