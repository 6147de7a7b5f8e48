namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Arguments of ILoginSvc.AutoLogin.
/// </summary>
public class AutoLoginArgs
{
    public int clientPid { get; set; }

    public string userPrincipalName { get; set; }
}
