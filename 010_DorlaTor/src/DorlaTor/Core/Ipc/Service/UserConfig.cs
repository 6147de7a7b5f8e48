namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Configuration of one Windows user kept by the service.
/// </summary>
public class UserConfig
{

}
