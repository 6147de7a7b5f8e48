/*
 * Starts the services that run without an interactive login, using the tenant and user IDs from
 * the user config. It fetches the public IP, configures the device context and loads certificates.
 * The channel manager is configured and started only when the certificates were updated. It then
 * initializes the route cache, pushes the SWG policy state and the user identity, and returns
 * false if either ID is empty.
 */
using System.Threading.Tasks;
using SwgAgent;
using NetworkRouting;
using DorlaTor.Core;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.SwgAlwaysOn;
using DorlaTor.Agent.Analytics;
using DeviceState;
using ChannelManagement;

#nullable disable
namespace SwgStartup;

public class SwgStartupService
{
  private SwgManager swgManager;
  private readonly IDeviceContextState deviceContextState;
  private readonly IChannelManager channelManager;
  private readonly UserConfigManager userConfigManager;
  private readonly NetworkRouteCache networkRouteCache;
  private readonly YarkonEventReporter eventReporter;
  private readonly IPublicIpSvc publicIpService;
  private static readonly NLog.Logger Log;

  public SwgStartupService(
    SwgManager swgManager,
    IDeviceContextState deviceContextState,
    UserConfigManager userConfigManager,
    NetworkRouteCache networkRouteCache,
    IChannelManager channelManager,
    YarkonEventReporter eventReporter,
    IPublicIpSvc publicIpService)
  {
    this.swgManager = swgManager;
    this.channelManager = channelManager;
    this.deviceContextState = deviceContextState;
    this.userConfigManager = userConfigManager;
    this.networkRouteCache = networkRouteCache;
    this.eventReporter = eventReporter;
    this.publicIpService = publicIpService;
  }

  public async Task<bool> StartOfflineServicesAsync()
  {
    string tenantId = this.userConfigManager.UserConfig.TenantId;
    if (string.IsNullOrEmpty(tenantId))
    {
      SwgStartupService.Log.Warn("SWG TenantId is empty");
      return false;
    }
    // The result is discarded; the call is only awaited before the device context is configured.
    await this.publicIpService.GetPublicIp();
    this.deviceContextState.Configure(tenantId, null);
    // Any result other than CertificatesUpdated logs an error but does not stop startup, so the
    // route cache and SWG state are still set up without a channel.
    if (this.deviceContextState.CheckAndLoadCertificates(tenantId) == CertificateUpdateResult.CertificatesUpdated)
    {
      SwgStartupService.Log.Trace("Try to configure SDPv2 manager with: " + tenantId);
      await this.channelManager.Configure(tenantId);
      SwgStartupService.Log.Trace("Try to connect SDPv2: " + tenantId);
      // Not awaited, so startup goes on without waiting for the channel to start.
      this.channelManager.StartChannelAsync();
    }
    else
      SwgStartupService.Log.Error("Certificates are not valid");
    // Runs before the user ID check, so an empty user ID still leaves the route cache initialized
    // while returning false.
    this.networkRouteCache.Initialize();
    string userId = this.userConfigManager.UserConfig.UserId;
    if (string.IsNullOrEmpty(userId))
    {
      SwgStartupService.Log.Warn("SWG UserId is empty");
      return false;
    }
    // A null swgManager counts as disabled, and the state update below is then skipped.
    bool enabled = this.swgManager?.IsSwgEnabledInPolicy() ?? false;
    SwgStartupService.Log.Info($"Start offline services: SwgConfig.IsEnabled -> {enabled}");
    this.swgManager?.UpdateSwgState(enabled, userId, tenantId, this.deviceContextState.InstallationId);
    this.eventReporter.SetUserIdentity(tenantId, userId, this.userConfigManager.UserConfig.DeviceId);
    return true;
  }

  static SwgStartupService() => SwgStartupService.Log = NLog.LogManager.GetCurrentClassLogger();
}
