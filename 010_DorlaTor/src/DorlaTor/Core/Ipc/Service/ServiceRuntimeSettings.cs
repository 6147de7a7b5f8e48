namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Runtime settings a client passes to the service.
/// </summary>
public class ServiceRuntimeSettings
{

}
