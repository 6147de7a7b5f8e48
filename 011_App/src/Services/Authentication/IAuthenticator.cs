/*
 * Defines a cancellable asynchronous sign-in that takes the regional mode flag, app version,
 * nickname and workspace.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Services.Authentication
{
    public interface IAuthenticator
    {
        Task SignInAsync(bool runningInChinaMode, string appVersion, string nickname, string workspace, CancellationToken token);
    }
}
