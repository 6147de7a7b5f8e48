namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Sign-in progress of the user in the agent service. Zero is the signed-out state that the command-line client tests with default(LoginStatus).
/// </summary>
public enum LoginStatus
{
    None = 0,
    NotLogged,
    Null,
    Idle,
    LoggingIn,
    LoggedIn,
    LoggingOut,
    LoggedOut,
    Logged,
    Connecting,
    Connected,
    Failed,
    Success,
    SignedIn,
    SigningIn,
    SigningOut,
    AUTHENTICATED,
    LoginResponseSuccess,
    Processing,
    RedirectUrl
}
