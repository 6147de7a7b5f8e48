/*
 * Runs the startup sequence for the gateway connection using the tenant and user ids from the
 * stored user configuration. A tenant id is required. It then fetches the public IP and configures
 * the installation, and it configures and connects the SDP manager only when certificates load
 * successfully. The connection guard starts whatever the certificate result. A missing user id
 * stops startup before the offline services and the event reporter's user context are set.
 */
using System.Threading.Tasks;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.SwgAlwaysOn;

namespace SwgConnectionSetup
{
    public class SwgStartupService
    {
        /// <summary>
        /// Not readonly and may be null; StartServices is skipped when it is.
        /// </summary>
        private OfflineServiceCoordinator _offlineServiceCoordinator;
        private readonly SdpManager _sdpManager;
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly InstallationManager _installationManager;
        private readonly UserConfigManager _userConfigManager;
        private readonly SwgConfigManager _swgConfigManager;
        private readonly ConnectionGuard _connectionGuard;
        private readonly IEventReporter _eventReporter;
        private readonly IPublicIpSvc _publicIpService;

        public SwgStartupService(
            OfflineServiceCoordinator offlineServiceCoordinator,
            InstallationManager installationManager,
            UserConfigManager userConfigManager,
            SwgConfigManager swgConfigManager,
            ConnectionGuard connectionGuard,
            SdpManager sdpManager,
            IEventReporter eventReporter,
            IPublicIpSvc publicIpService)
        {
            _offlineServiceCoordinator = offlineServiceCoordinator;
            _sdpManager = sdpManager;
            _installationManager = installationManager;
            _userConfigManager = userConfigManager;
            _swgConfigManager = swgConfigManager;
            _connectionGuard = connectionGuard;
            _eventReporter = eventReporter;
            _publicIpService = publicIpService;
        }

        public async Task<bool> StartAsync()
        {
            string tenantId = _userConfigManager.UserConfig.TenantId;
            // A null or empty tenant id ends startup with false before any network or
            // configuration work.
            if (string.IsNullOrEmpty(tenantId))
            {
                _logger.Warn("SWG TenantId is empty");
                return false;
            }

            // Awaited so the call finishes before configuration begins; its result is not used
            // here.
            await _publicIpService.GetPublicIp();

            _installationManager.Configure(tenantId, null);
            // A certificate failure is only logged: startup continues and can still return true
            // without an SDP connection.
            if (_installationManager.CheckAndLoadCertificates(tenantId) == CertificateUpdateResult.Success)
            {
                _logger.Debug("Try to configure SDPv2 manager with: " + tenantId);
                await _sdpManager.Configure(tenantId);

                _logger.Debug("Try to connect SDPv2: " + tenantId);
                _sdpManager.Connect();
            }
            else
            {
                _logger.Error("Certificates are not valid");
            }

            // Starts whatever the certificate outcome was, and before the user id is checked.
            _connectionGuard.Start();

            string userId = _userConfigManager.UserConfig.UserId;
            // Returning false here leaves the connection guard running, and the SDP connection too
            // if it was made.
            if (string.IsNullOrEmpty(userId))
            {
                _logger.Warn("SWG UserId is empty");
                return false;
            }

            _logger.Info($"Start offline services: SwgConfig.IsEnabled -> {_swgConfigManager.SwgConfig.IsEnabled}");
            _offlineServiceCoordinator?.StartServices(_swgConfigManager.SwgConfig.IsEnabled, userId, tenantId, _installationManager.InstallationId, null);
            _installationManager.IsSwgEnabled = _swgConfigManager.SwgConfig.IsEnabled;

            // True is returned only after the event reporter has the tenant, user and device ids.
            _eventReporter.SetUserContext(tenantId, userId, _userConfigManager.UserConfig.DeviceId);
            return true;
        }
    }
}
