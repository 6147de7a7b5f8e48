using System.Threading.Tasks;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.NamedPipesIpc;

namespace DorlaTor.Core.Ipc.Client;

/// <summary>
/// The login calls of the service's ILoginSvc over one call invoker.
/// </summary>
public class LoginSvcClient
{
    private readonly ILoginSvc loginSvc;

    public LoginSvcClient(IClientCallInvoker callInvoker)
    {
        loginSvc = new SvcClientFactory(callInvoker).Create<ILoginSvc>();
    }

    /// <summary>Signs in with the id token the browser sign-in returned.</summary>
    public Task<LoginCallResult> Login(LoginArgs args) => loginSvc.ImplicitLogin(args);

    public Task<LoginCallResult> LoginWithImplicitToken(LoginArgs args) => loginSvc.LoginWithImplicitToken(args);

    public Task<LoginCallResult> AutoLogin(AutoLoginArgs args) => loginSvc.AutoLogin(args);

    public Task<LoginState> GetLoginStatus() => loginSvc.GetLoginStatus();
}
