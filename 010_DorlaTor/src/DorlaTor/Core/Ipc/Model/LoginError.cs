namespace DorlaTor.Core.Ipc.Model;

/// <summary>
/// The login failure the service sends back in LoginCallResult.Error.
/// </summary>
public class LoginError : ILoginError
{
    public string Title { get; set; }

    public string Message { get; set; }
}
