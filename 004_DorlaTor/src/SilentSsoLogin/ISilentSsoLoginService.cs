using System.Threading;
using System.Threading.Tasks;

namespace SilentSsoLogin
{
    /// <summary>
    /// Logs the app in without user interaction with the Entra token of the OS-logged-in user.
    /// </summary>
    public interface ISilentSsoLoginService
    {
        Task<SsoLoginResult> RunAsync(string ssoClientId, CancellationToken cancellationToken);
    }
}
