using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DeviceState;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Resources;
using DorlaTor.Core.WebApiInterface;
using KillSwitch;
using LanIsolation;
using TrustedNetworks;
using ProfileSync;
using Tunnel.HostControl;
using VpnService;
using WindowsServiceHost;

namespace App.Login
{
    /// <summary>
    /// The names SoftTeardownForSsoReLogin (Zenrora.Service.cs) calls its steps by, each joined to
    /// the member that does the step: LogoutImpl's and TerminateRenewableSessionAsync's where they
    /// do it, the session's own parts elsewhere.
    /// </summary>
    public partial class LoginService
    {
        private void AbortCurrentOperation() => Channel.TriggerWaitClose();

        /// <summary>
        /// Completes once the SDP channel's close has run: AbortCurrentOperation leaves it queued
        /// behind an open that is still running.
        /// </summary>
        private Task ExecuteFromPipeline(CancellationToken cancellationToken) =>
            Task.Run(() => Channel.WaitForCloseIndefinitely(cancellationToken), cancellationToken);

        private void SetLoginStateChanges() => ReportProgressStep(ProgressMessageKeys.CleanUp_Protocols);

        private KillSwitchManager TeardownKillSwitch => accountProvider;

        private LanBlockerController TeardownLanBlocker => clientResolver;

        private IVpnServiceHost NorthHighwayService => GetCallbackHost();

        private IDeviceContextState TeardownDeviceContext => CertificateManager;

        /// <summary>
        /// Split tunneling stops, as LogoutImpl stops it, unless auto sign-in is allowed.
        /// </summary>
        private Task StopSplitTunnelingForTeardown(IVpnServiceHost nh, string tenantId) =>
            GetAutoLoginAllowed() ? Task.CompletedTask : sessionManager.StopSplitTunnelingAsync();

        /// <summary>
        /// The tunnel host (the data-plane service) is handed in among the session listeners.
        /// </summary>
        private IEnumerable<ITunnelHostControl> TunnelHosts => items.OfType<ITunnelHostControl>();

        private IEnumerable<ITunnelHostControl> DataPlaneTunnelHosts => TunnelHosts;

        private SignOutOnIdleSettings CurrentSignOutOnIdle => SessionStore.GetCurrentUserProfile()?.SignOutOnIdle;

        private IWindowsServiceHost IdleMonitorService => idleMonitor;

        /// <summary>
        /// Idle monitoring stops, as LogoutImpl stops it: a failure is only logged.
        /// </summary>
        private async Task StopIdleMonitoringAsync(IWindowsServiceHost monitor)
        {
            try
            {
                await monitor.StopAsync();
                Log2.Info("Idle monitoring service stopped successfully");
            }
            catch (System.Exception ex)
            {
                Log2.Error(ex, "Failed to stop idle monitoring service");
            }
        }

        private UserProfileManager TeardownProfileManager => SessionStore;

        private TrustedNetworkMonitor ztaNetworkProvider => sessionStore;

        private void RestoreTrustedNetworkState() => PersistTrustedNetworks();

        /// <summary>
        /// The web API's user goes back to the unauthenticated one, as in LogoutImpl.
        /// </summary>
        private static class ProtectedSessionManager
        {
            public static void ClearSessionArea() => WebApi.CurrentUser = new UnauthenticatedUser();
        }

        /// <summary>
        /// Whether the user asked for the disconnect: a teardown's never is.
        /// </summary>
        private static class TeardownDisconnect
        {
            internal static class UserTrigger
            {
                internal static bool IsUserTriggered() => false;
            }
        }

        /// <summary>
        /// The disconnect's reason, TerminateRenewableSessionAsync's.
        /// </summary>
        private static class TeardownReasons
        {
            internal static class RenewableSession
            {
                internal const string ExpiryReason = "Renewable session expiry";
            }
        }
    }
}
