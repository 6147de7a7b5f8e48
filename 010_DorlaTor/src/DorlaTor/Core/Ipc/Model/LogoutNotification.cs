namespace DorlaTor.Core.Ipc.Model;

/// <summary>
/// Sent with a sign-out; when set, the client shows it to the user.
/// </summary>
public class LogoutNotification : ILoginError
{
    public string Title { get; set; }

    public string Message { get; set; }

    /// <summary>
    /// Why the session ends, as the terminal event named it.
    /// </summary>
    public string Cause { get; set; }

    /// <summary>
    /// Who ended the session.
    /// </summary>
    public string Source { get; set; }

    /// <summary>
    /// The logout comes from Windows tearing down the user session.
    /// </summary>
    public bool IsWindowsMSTeardown { get; set; }

    /// <summary>
    /// The client offers the support link with the notice.
    /// </summary>
    public bool ShowSupportLink { get; set; }

    /// <summary>
    /// The session ran out (as opposed to a sign-out); the client asks the user to sign in again.
    /// </summary>
    public bool IsSessionExpired { get; set; }
}
