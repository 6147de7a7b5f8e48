namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Sign-in progress of the user in the agent service. Zero is the signed-out state that the command-line client tests with default(LoginStatus).
/// The service's parts name the same four states in several spellings; each spelling is the value of its state.
/// </summary>
public enum LoginStatus
{
    None = 0,
    NotLogged = None,
    Null = None,
    Idle = None,
    LoggedOut = None,
    Failed = None,
    LoggingIn = 1,
    Connected = LoggingIn,
    SigningIn = LoggingIn,
    Processing = LoggingIn,
    Connecting = LoggingIn,
    LoggedIn = 2,
    Logged = LoggedIn,
    Success = LoggedIn,
    SignedIn = LoggedIn,
    AUTHENTICATED = LoggedIn,
    LoginResponseSuccess = LoggedIn,
    LoggingOut = 3,
    SigningOut = LoggingOut,
    RedirectUrl = 4
}
