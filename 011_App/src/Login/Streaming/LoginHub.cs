/*
 * Serves login requests on a MagicOnion streaming hub and passes each one to the login service
 * facade, returning the facade's result. Each login variant and logout first builds a callback
 * proxy for the calling connection and registers it with the facade, so the service has a route
 * back to this client. The proxy comes from a group holding only this connection, whose
 * broadcaster is wrapped in a logging proxy. GetLoginStatus skips registration and only forwards
 * the query.
 */
using MagicOnion;
using MagicOnion.Server.Hubs;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Misc;
using Services2;
using System;
using System.Threading.Tasks;

namespace Login.Streaming
{
    public class LoginHub : StreamingHubBase<ILoginStreamingHub, ILoginSvcCallback>, ILoginStreamingHub
    {
        private readonly ILoginServiceFacade _loginMsgHandler;

        public LoginHub(ILoginServiceFacade loginMsgHandler)
        {
            _loginMsgHandler = loginMsgHandler;
        }

        #region Public Methods

        public async Task<LoginCallResult> Login(int clientPid, string idToken)
        {
            var callback = await GetCallback();
            // Registering before the login call means any callback the facade raises while
            // handling the login already has this client's proxy.
            _loginMsgHandler.RegisterClientInstance(callback);
            return await _loginMsgHandler.Login(clientPid, idToken);
        }

        public async Task<LoginCallResult> LoginWithImplicitToken(int clientPid, string idToken, string tenantId)
        {
            var callback = await GetCallback();
            _loginMsgHandler.RegisterClientInstance(callback);
            return await _loginMsgHandler.LoginWithImplicitToken(clientPid, idToken, tenantId);
        }

        public async Task<LoginCallResult> ImplicitLogin(int clientPid, string tenantId, string email, string apiKey)
        {
            var callback = await GetCallback();
            _loginMsgHandler.RegisterClientInstance(callback);
            return await _loginMsgHandler.ImplicitLogin(clientPid, tenantId, email, apiKey);
        }

        public async Task<LoginCallResult> AutoLogin(int clientPid)
        {
            var callback = await GetCallback();
            _loginMsgHandler.RegisterClientInstance(callback);
            return await _loginMsgHandler.AutoLogin(clientPid);
        }

        public async Task Logout(LogoutNotification logoutNotification)
        {
            var callback = await GetCallback();
            _loginMsgHandler.RegisterClientInstance(callback);
            await _loginMsgHandler.Logout(logoutNotification);
        }

        public async Task<LoginState> GetLoginStatus()
        {
            return await _loginMsgHandler.GetLoginStatus();
        }

        #endregion Public Methods

        #region Callback Methods

        public async Task<ILoginSvcCallback> GetCallback()
        {
            // The group name is a fresh GUID on every call, so the group holds only the current
            // connection and broadcasts through it reach this client alone.
            var group = await Group.AddAsync(Guid.NewGuid().ToString());
            return LoggingProxy.CreateProxy<ILoginSvcCallback>(Broadcast(group));
        }

        #endregion Callback Methods
    }
}
