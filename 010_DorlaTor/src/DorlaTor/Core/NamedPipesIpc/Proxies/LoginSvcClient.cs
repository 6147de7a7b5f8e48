using System;
using System.Threading.Tasks;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;

namespace DorlaTor.Core.NamedPipesIpc.Proxies
{
    /// <summary>
    /// Client of ILoginSvc: each call goes to the service over the call invoker's pipe.
    /// </summary>
    public class LoginSvcClient : ILoginSvc
    {
        private readonly IClientCallInvoker callInvoker;

        public LoginSvcClient(IClientCallInvoker callInvoker)
        {
            this.callInvoker = callInvoker;
        }

        public Task<LoginCallResult> AutoLogin(AutoLoginArgs args)
        {
            return callInvoker.ExecuteCallAsync<LoginCallResult>(typeof(ILoginSvc), nameof(AutoLogin), args);
        }

        /// <summary>Signs in with the id token the browser sign-in returned.</summary>
        public Task<LoginCallResult> Login(LoginArgs args)
        {
            return callInvoker.ExecuteCallAsync<LoginCallResult>(typeof(ILoginSvc), nameof(Login), args);
        }

        public Task<LoginCallResult> ImplicitLogin(LoginArgs args)
        {
            return callInvoker.ExecuteCallAsync<LoginCallResult>(typeof(ILoginSvc), nameof(ImplicitLogin), args);
        }

        public Task<LoginCallResult> LoginWithImplicitToken(LoginArgs args)
        {
            return callInvoker.ExecuteCallAsync<LoginCallResult>(typeof(ILoginSvc), nameof(LoginWithImplicitToken), args);
        }

        public Task<LoginCallResult> LoginWithSSO(LoginArgs args)
        {
            return callInvoker.ExecuteCallAsync<LoginCallResult>(typeof(ILoginSvc), nameof(LoginWithSSO), args);
        }

        public Task<LoginState> GetLoginStatus()
        {
            return callInvoker.ExecuteCallAsync<LoginState>(typeof(ILoginSvc), nameof(GetLoginStatus));
        }

        public Task Logout(LogoutNotification logoutNotification)
        {
            return callInvoker.ExecuteCallAsync(typeof(ILoginSvc), nameof(Logout), logoutNotification);
        }

        public Task<TimeSpan> GetIdleTimeAsync()
        {
            return callInvoker.ExecuteCallAsync<TimeSpan>(typeof(ILoginSvc), nameof(GetIdleTimeAsync));
        }

        public Task UpdateIdleTimeAsync(TimeSpan idleTime)
        {
            return callInvoker.ExecuteCallAsync(typeof(ILoginSvc), nameof(UpdateIdleTimeAsync), idleTime);
        }

        public Task<bool> IsSecurityCheckNotNeededForSpecificSignIn()
        {
            return callInvoker.ExecuteCallAsync<bool>(typeof(ILoginSvc), nameof(IsSecurityCheckNotNeededForSpecificSignIn));
        }
    }
}
