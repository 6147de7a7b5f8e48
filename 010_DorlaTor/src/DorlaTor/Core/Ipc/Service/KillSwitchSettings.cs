namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Kill switch settings of the service.
/// </summary>
public class KillSwitchSettings
{
    public bool? IsKillSwitchEnabled { get; set; }
}
