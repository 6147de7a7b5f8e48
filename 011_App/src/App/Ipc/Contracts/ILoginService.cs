/*
 * Contract for login: automatic login for a Windows security identifier, a query of the current
 * login state, and change notifications.
 */
using System;
using System.Threading.Tasks;
using System.Security.Principal;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;

namespace App.Ipc.Contracts
{
    public interface ILoginService
    {
        Task<LoginCallResult> AutoLoginWithSid(SecurityIdentifier sid);

        Task<LoginState> GetLoginStatus();

        event Action<LoginState> LoginStatusChanged;
    }
}
