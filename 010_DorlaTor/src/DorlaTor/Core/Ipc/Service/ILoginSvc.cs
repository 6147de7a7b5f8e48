using DorlaTor.Core.Ipc.Model;
using System.Threading.Tasks;

namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Sign-in commands of the agent service.
/// </summary>
public interface ILoginSvc
{
    Task<LoginCallResult> AutoLogin(AutoLoginArgs args);

    /// <summary>Signs in with the id token the browser sign-in returned (LoginArgs.idToken).</summary>
    Task<LoginCallResult> Login(LoginArgs args);

    Task<LoginCallResult> ImplicitLogin(LoginArgs args);

    Task<LoginCallResult> LoginWithImplicitToken(LoginArgs args);

    /// <summary>Signs in with the Entra token of the OS-logged-in user (LoginArgs.azureToken).</summary>
    Task<LoginCallResult> LoginWithSSO(LoginArgs args);

    Task<LoginState> GetLoginStatus();

    Task Logout(LogoutNotification logoutNotification);

    Task<TimeSpan> GetIdleTimeAsync();

    /// <summary>The UI reports how long the user has not touched mouse or keyboard.</summary>
    Task UpdateIdleTimeAsync(TimeSpan idleTime);

    Task<bool> IsSecurityCheckNotNeededForSpecificSignIn();
}
