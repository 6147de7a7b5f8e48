namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Settings of blocking the local network while the VPN is up.
/// </summary>
public class LanBlockerSettings
{
    public bool? IsLanBlockerEnabled { get; set; }
}
