/*
 * Defines a login service that auto-logs-in a Windows security identifier, reports the current
 * login state and raises change events. It also creates a user session for an integer session id.
 */
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using System;
using System.Security.Principal;
using System.Threading.Tasks;

namespace LoginServices {

    public interface ILoginService {
        Task<LoginCallResult> AutoLoginWithSid(SecurityIdentifier sid);
        Task<LoginState> GetLoginStatus();
        event Action<LoginState> LoginStatusChanged;
        TGHZtia07MM4Gy5qcMq.UserSession CreateUserSessionAndLoadProfile(int sessionId);
    }
}
