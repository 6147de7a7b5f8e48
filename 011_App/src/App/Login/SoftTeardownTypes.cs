using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DeviceState;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Service;
using KillSwitch;
using LanIsolation;
using TrustedNetworks;
using NLog;
using ProfileSync;
using Tunnel.HostControl;
using VpnService;

namespace App.Login
{
    /// <summary>
    /// The steps SoftTeardownForSsoReLogin calls on the kill switch, the LAN blocker, the VPN host,
    /// the tunnel host, the device context and the profile manager, under the names it calls them
    /// by, each joined to the member that does it.
    /// </summary>
    internal static class SoftTeardownSteps
    {
        extension(IVpnServiceHost host)
        {
            public IVpnServiceHost Instance => host;
        }

        public static void DisableForTeardown(this KillSwitchManager killSwitch) => killSwitch.Disable();

        public static void ResetForTeardown(this LanBlockerController lanBlocker, Logger log) => lanBlocker.ResetLanBlocking();

        /// <summary>
        /// The WireGuard tunnel goes down as in LogoutImpl: the VPN host terminates it.
        /// </summary>
        public static Task TerminateTunnel(this IEnumerable<ITunnelHostControl> dataPlane, IVpnServiceHost nh,
            object peer, object config, DisconnectContext ctx, CancellationToken cancellationToken) =>
            nh.Terminate(ctx.disconnectReason);

        /// <summary>
        /// The tunnel host service shuts down, as the service's stop shuts it down.
        /// </summary>
        public static Task StopDataPlane(this IEnumerable<ITunnelHostControl> dataPlane) =>
            Task.WhenAll(dataPlane.Select(host => host.StopAsync()));

        /// <summary>
        /// The tunnel host service starts again, so the tenant's data access goes through it.
        /// </summary>
        public static Task StartDataPlane(this IEnumerable<ITunnelHostControl> dataPlane, Logger log) =>
            Task.WhenAll(dataPlane.Select(host => host.Start()));

        public static string GetDeviceTenantId(this IDeviceContextState device) => device.TenantId;

        public static UserProfile GetCurrentProfile(this UserProfileManager profiles) => profiles.GetCurrentUserProfile();
    }

    /// <summary>
    /// The disconnect's arguments as the soft teardown makes them: who asked for it, and why.
    /// </summary>
    internal sealed class DisconnectContext : DisconnectVpnArgs
    {
        public DisconnectContext(bool userTriggered, string disconnectReason)
        {
            this.userTriggered = userTriggered;
            this.disconnectReason = disconnectReason;
        }
    }

    /// <summary>
    /// The Windows SSO protection mode, whose monitor thread the soft teardown drops. Nothing here
    /// starts that monitor.
    /// </summary>
    internal static class WindowsSsoProtectionMode
    {
        private static Thread thMonitorThread;
    }

    /// <summary>
    /// Decides whether a soft teardown restores the tenant's zero-trust data access.
    /// </summary>
    internal sealed class SoftLogoutController
    {
        public static SoftLogoutController Instance { get; } = new SoftLogoutController();

        /// <summary>
        /// Restored for a known tenant, unless the current network is already trusted: restoring
        /// the routing while the tunnel starts there loops the traffic and stalls both connections.
        /// </summary>
        public bool ShouldRestoreZtaDataAccess(ServiceSettings settings, string tenantId, TrustedNetworkMonitor ztaNetworkProvider, Logger log)
        {
            if (string.IsNullOrEmpty(tenantId))
            {
                return false;
            }

            if (ztaNetworkProvider.IsConnectedToTrustedNetwork())
            {
                log.Info("[SoftTeardown] On a trusted network: the zero-trust data access is not restored");
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Holds the tenant whose trusted-network restore waits on a finished soft teardown, for the
    /// trusted-network change that restores it.
    /// </summary>
    internal static class TrustedLogoutFlowGate
    {
        public static string PendingRestoreTenantId { get; private set; }

        public static void CompleteSoftTeardown(string tenantId) => PendingRestoreTenantId = tenantId;

        public static void ClearPendingRestore() => PendingRestoreTenantId = null;
    }
}
