using System.Threading.Tasks;

namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Public address lookup.
/// </summary>
public interface IPublicIpSvc
{
    Task<GeoIpResult> GetPublicIp();
}
