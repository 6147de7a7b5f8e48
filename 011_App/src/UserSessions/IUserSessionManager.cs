/*
 * Declares user session management: a switch-user flag, an awaitable login state with a change
 * event, login cancellation, renewable-session expiry and Windows session change handling.
 */
using System;
using System.ServiceProcess;
using System.Threading.Tasks;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using SettingsStorage;

namespace UserSessions
{
    public interface IUserSessionManager
    {
        bool IsSwitchUserEnabled { get; }

        Task<LoginState> GetLoginStatus();

        event Action<LoginState> LoginStatusChanged;

        /// <summary>
        /// Takes a session id and returns the SettingsStore for the created session.
        /// </summary>
        SettingsStore CreateUserSessionAndLoadProfile(int sessionId);

        void CancelLogin();

        Task HandleRenewableSessionExpiry(LogoutNotification terminalNotification);

        void OnWindowsSessionChanged(SessionChangeReason reason);
    }
}
