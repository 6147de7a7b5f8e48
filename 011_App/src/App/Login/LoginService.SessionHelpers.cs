using System;
using System.Threading.Tasks;
using DorlaTor.Core.Ipc.Model;
using SessionEvents;
using SettingsStorage;
using sdpv2.api.constants;

namespace App.Login
{
    public partial class LoginService
    {
        /// <summary>
        /// Ends the device's backend session and drops the stored session from the profile, so the
        /// next sign-in cannot restore it. Runs on the thread pool and never faults: the profile is
        /// cleared even when the backend logout fails or throws.
        /// </summary>
        private Task RunProfileAsync(UserProfile profile)
        {
            return Task.Run(() =>
            {
                try
                {
                    if (!CertificateManager.LogoutDevice())
                    {
                        Log2.Warn("Failed to logout");
                    }
                }
                catch (Exception ex)
                {
                    Log2.Error(ex, "Error logging out");
                }

                try
                {
                    profile.QuickLoginEnabled = false;
                    profile.ProtectedSdpSession = null;
                }
                catch (Exception ex)
                {
                    Log2.Error(ex, "Error clearing login info");
                }
            });
        }

        /// <summary>
        /// Completes its task when the SDPv2 channel reports Disconnected (DisconnectSdpV2Async).
        /// </summary>
        private sealed class ChannelWaitHandler
        {
            public TaskCompletionSource tcs;

            public void OnChannelStateChanged(object sender, ChannelState state)
            {
                if (state == ChannelState.Disconnected)
                {
                    Log2.Info("SDPV2Manager reached Disconnected state.");
                    tcs.TrySetResult();
                }
            }
        }

        /// <summary>
        /// Tells the session-aware services that the session of a restored pre-login user starts.
        /// </summary>
        private sealed class UserSessionContext
        {
            public SettingsStore userSession;

            public Task NotifyUserSessionStarting(ISessionListener listener) => listener.OnSessionStarting(userSession);

            public Task NotifyUserSessionStarted(ISessionListener listener) => listener.OnSessionStarted(userSession);
        }

        /// <summary>
        /// Tells the session-aware services that the session ended with the renewable session's
        /// expiry.
        /// </summary>
        private sealed class SessionTerminationContext
        {
            public SettingsStore userSession;

            public void NotifySessionEndedOnSignOut(ISessionListener listener) => listener.OnSessionEnded(userSession);
        }
    }
}
