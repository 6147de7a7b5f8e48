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
using NfUuRjYjTen0BKWWrIo;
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

        private KillSwitchManager myvarEKG4mX2BgN06qeKu7n => accountProvider;

        private LanBlockerController myveOIVgRqLs4gXYR2FaUD => clientResolver;

        private IVpnServiceHost NorthHighwayService => GetCallbackHost();

        private IDeviceContextState XGfoFl33Dsf => CertificateManager;

        /// <summary>
        /// Split tunneling stops, as LogoutImpl stops it, unless auto sign-in is allowed.
        /// </summary>
        private Task craPEbu4CLJTask(IVpnServiceHost nh, string tenantId) =>
            GetAutoLoginAllowed() ? Task.CompletedTask : sessionManager.StopSplitTunnelingAsync();

        /// <summary>
        /// The tunnel host (the data-plane service) is handed in among the session listeners.
        /// </summary>
        private IEnumerable<ITunnelHostControl> XFld0NYSAOoyVeNUjakB => items.OfType<ITunnelHostControl>();

        private IEnumerable<ITunnelHostControl> Ghhjb8bs0vNoya3Q2diZ => XFld0NYSAOoyVeNUjakB;

        private SignOutOnIdleSettings ttkdIHZbTT5flH3clsk6 => SessionStore.GetCurrentUserProfile()?.SignOutOnIdle;

        private IWindowsServiceHost N9toyfZ0pT3Py5GANaPz => idleMonitor;

        /// <summary>
        /// Idle monitoring stops, as LogoutImpl stops it: a failure is only logged.
        /// </summary>
        private async Task DxwxAsqPyw8B(IWindowsServiceHost monitor)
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

        private UserProfileManager zZsMNOcO4pGkQdGhS7Xk4 => SessionStore;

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
        private static class PMscxciwEa9FersUnjve
        {
            internal static class m2cBw1eD3CHNmV7l3odE
            {
                internal static bool BPyLuqVuBK1() => false;
            }
        }

        /// <summary>
        /// The disconnect's reason, TerminateRenewableSessionAsync's.
        /// </summary>
        private static class WgADYBkVb9EbXFtLxkXZ
        {
            internal static class INQYN8aZk95UFjTXmXqN
            {
                internal const string noJYnFldFVtHCIboO8AM = "Renewable session expiry";
            }
        }
    }
}
