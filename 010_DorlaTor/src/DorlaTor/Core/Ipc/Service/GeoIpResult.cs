namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Result of IPublicIpSvc.GetPublicIp.
/// </summary>
public class GeoIpResult
{
    public GeoIpInfo GeoIpInfo { get; set; }
}
