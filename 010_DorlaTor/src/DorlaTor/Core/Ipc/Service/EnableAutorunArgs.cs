namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Arguments of IServiceConfigSvc.EnableAutorun.
/// </summary>
public class EnableAutorunArgs
{

}
