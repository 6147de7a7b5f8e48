namespace DorlaTor.Core.Ipc.Model;

/// <summary>
/// Sent with a sign-out; when set, the client shows it to the user.
/// </summary>
public class LogoutNotification
{
    public string Title { get; set; }

    public string Message { get; set; }
}
