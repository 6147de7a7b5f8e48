namespace DorlaTor.Core.Ipc.Model;

/// <summary>
/// Outcome of a login call.
/// </summary>
public class LoginCallResult
{
    public bool LoginSucceeded { get; set; }

    public bool NewSdpChannelOpened { get; set; }

    public bool IsPreLoginRestore { get; set; }

    /// <summary>Why the login failed; null when it succeeded.</summary>
    public LoginError Error { get; set; }
}
