namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Arguments of the interactive and implicit login calls.
/// </summary>
public class LoginArgs
{
    public int clientPid { get; set; }

    public string tenantId { get; set; }

    public string email { get; set; }

    public string apiKey { get; set; }

    public string idToken { get; set; }

    /// <summary>The Entra token of the OS-logged-in user, for the silent SSO login.</summary>
    public string azureToken { get; set; }

    /// <summary>How the client signs in; the service's login state reports it.</summary>
    public LoginType loginType { get; set; }
}
