/*
 * Brings up the SWG client in a fixed order in StartAsync. It needs a tenant id, queries the
 * public IP, sets up certificates, and configures and connects the SDP manager only when the
 * certificates are valid. It then records the default adapter's network details, needs a user id,
 * and starts offline services and the tunnel controller. A false result means an empty id; a
 * certificate failure is logged but startup continues.
 */
using NLog;
using System.Threading.Tasks;
using DorlaTor.Core;
using DorlaTor.Core.SwgAlwaysOn;
using DorlaTor.Core.Ipc.Service;
using IpRouteManagement;

namespace SwgStartup
{
    public class SwgStartupCoordinator
    {
        private OfflineServices? offlineServices;
        private readonly SdpManager sdpManager;
        private static readonly Logger logger;
        private readonly CertificateConfigurator certificateConfigurator;
        private readonly DorlaTor.Core.Configuration.UserConfigManager userConfigManager;
        private readonly DorlaTor.Core.Configuration.SwgConfigManager swgConfigManager;
        private readonly IpRouteManagerService ipRouteManagerService;
        private readonly SwgTunnelController swgTunnelController;
        private readonly IPublicIpSvc publicIpService;

        /// <summary>
        /// Only a may be null, and in that case StartAsync skips starting offline services.
        /// </summary>
        public SwgStartupCoordinator(OfflineServices? a, CertificateConfigurator b, UserConfigManager e, SwgConfigManager f, IpRouteManagerService i, SdpManager l, SwgTunnelController m, IPublicIpSvc n)
        {
            offlineServices = a;
            sdpManager = l;
            certificateConfigurator = b;
            userConfigManager = e;
            swgConfigManager = f;
            ipRouteManagerService = i;
            swgTunnelController = m;
            publicIpService = n;
        }

        public async Task<bool> StartAsync()
        {
            string tenantId = userConfigManager.UserConfig.TenantId;
            if (string.IsNullOrEmpty(tenantId))
            {
                logger.Warn("SWG TenantId is empty");
                return false;
            }
            else
            {
                // The public IP is awaited before anything else, but its value is discarded.
                _ = await publicIpService.GetPublicIp();
                certificateConfigurator.Configure(tenantId);
                if (certificateConfigurator.CheckAndLoadCertificates(tenantId) == CertificateUpdateResult.ValidCertificate)
                {
                    logger.Debug($"Try to configure SDPv2 manager with: " + tenantId);
                    await sdpManager.Configure(tenantId);
                    logger.Debug($"Try to connect SDPv2: " + tenantId);
                    sdpManager.Connect();
                }
                else
                {
                    logger.Error("Certificates are not valid");
                }
                // Runs whether or not the certificates were valid and before the user-id check, so
                // an empty user id still leaves SDP and routes configured.
                ipRouteManagerService.ApplyDefaultAdapter();
                string userId = userConfigManager.UserConfig.UserId;
                if (string.IsNullOrEmpty(userId))
                {
                    logger.Warn("SWG UserId is empty");
                    return false;
                }
                logger.Info($"Start offline services: SwgConfig.IsEnabled -> {swgConfigManager.SwgConfig.IsEnabled}");
                offlineServices?.Start(swgConfigManager.SwgConfig.IsEnabled, userId, tenantId, certificateConfigurator.InstallationId);
                // Set after offline services start, from the same IsEnabled value that was passed
                // to them.
                certificateConfigurator.IsSwgEnabled = swgConfigManager.SwgConfig.IsEnabled;
                swgTunnelController.Start(tenantId, userId, userConfigManager.UserConfig.DeviceId);

                return true;
            }
        }

        static SwgStartupCoordinator()
        {
            logger = LogManager.GetCurrentClassLogger();
        }
    }
}
