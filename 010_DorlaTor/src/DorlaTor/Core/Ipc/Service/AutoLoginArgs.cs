namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Arguments of ILoginSvc.AutoLogin.
/// </summary>
public class AutoLoginArgs
{
    public int clientPid { get; set; }

    public string userPrincipalName { get; set; }

    /// <summary>The Windows user name of the client's user.</summary>
    public string userName { get; set; }

    /// <summary>Sign in without asking for SSO again (the user is not an SSO user).</summary>
    /// <summary>Sign in from the cached session only, without falling back to silent SSO.</summary>
    public bool skipSso { get; set; }
}
