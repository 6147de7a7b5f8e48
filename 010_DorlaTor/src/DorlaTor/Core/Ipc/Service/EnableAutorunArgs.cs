namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Arguments of IServiceConfigSvc.EnableAutorun.
/// </summary>
public class EnableAutorunArgs
{
    public bool value;

    public DorlaTor.Core.Ipc.Model.AutorunReason reason;
}
