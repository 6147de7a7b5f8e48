namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Arguments of IVpnSvc.DisconnectVpn and DisConnectAll.
/// </summary>
public class DisconnectVpnArgs
{
    public bool userTriggered { get; set; }

    public string disconnectReason { get; set; }
}
