namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Public address of the device as the lookup service saw it.
/// </summary>
public class GeoIpInfo
{
    public string Ip { get; set; }
}
