using System.Threading.Tasks;

namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Trusted Wi-Fi networks and Wi-Fi security notifications.
/// </summary>
public interface IWifiSvc
{
    Task<bool> IsTrustedSsidsEnabled();

    Task<bool> CheckWifiNotificationsEnabled();

    Task<string[]> GetTrustedSsids();
}
