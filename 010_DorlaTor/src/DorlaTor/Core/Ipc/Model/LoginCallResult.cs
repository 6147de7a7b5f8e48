namespace DorlaTor.Core.Ipc.Model;

/// <summary>
/// Outcome of a login call.
/// </summary>
public class LoginCallResult
{
    public bool LoginSucceeded { get; set; }

    public bool NewSdpChannelOpened { get; set; }

    public bool IsPreLoginRestore { get; set; }

    /// <summary>
    /// Why the sign-in failed; null on success.
    /// </summary>
    public ILoginError Error { get; set; }

    /// <summary>
    /// The tenant signs in through SSO, so the client must run the SSO sign-in.
    /// </summary>
    public bool RequiresSsoLogin { get; set; }

    public string SsoClientId { get; set; }
}
