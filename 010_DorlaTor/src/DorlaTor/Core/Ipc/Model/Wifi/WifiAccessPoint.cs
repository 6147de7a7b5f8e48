namespace DorlaTor.Core.Ipc.Model.Wifi;

/// <summary>
/// A Wi-Fi network seen by the last scan.
/// </summary>
public class WifiAccessPoint
{

}
