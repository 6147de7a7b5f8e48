/*
 * Declares what callers use to report agent activity and to query a remote health service.
 * PublishEvent takes a device context state, connection subscribers are added and removed as plain
 * EventHandler delegates, and GetIsConnected reports connection status as a bool. Every Send
 * method takes exactly one typed request message plus optional gRPC per-call settings, and returns
 * a YarkonReply directly rather than a task. Health checks can go through the raw HealthService
 * client or through CheckHealth. CheckHealth's CallOptions argument has the same type that
 * GetCallOptions returns.
 */
using System;
using System.Threading;
using Com.EVBEZO.Yarkon.Agent.Events;
using Com.EVBEZO.Yarkon.Agent.Health;
using Com.EVBEZO.Yarkon.Common;
using DeviceState;
using Grpc.Core;

namespace AgentEvents.Publishing;

/// <summary>
/// Publishes agent events to the event collector over gRPC.
/// </summary>
public interface IAgentEventPublisher
{
    /// <summary>
    /// Takes a whole device context state object rather than a typed message like the Send methods
    /// below. Which messages result from it is up to the implementation.
    /// </summary>
    void PublishEvent(IDeviceContextState state);

    /// <summary>
    /// Subscribers are plain EventHandler delegates, so a connection notification carries nothing
    /// beyond the sender and an EventArgs.
    /// </summary>
    void AddConnectionHandler(EventHandler handler);

    /// <summary>
    /// Counterpart of AddConnectionHandler. Keep the delegate instance that was passed there so it
    /// can be handed back here.
    /// </summary>
    void RemoveConnectionHandler(EventHandler handler);

    /// <summary>
    /// Returns nothing, so this call cannot tell a caller whether anything was pending or whether
    /// it was sent.
    /// </summary>
    void Flush();

    /// <summary>
    /// A method rather than a property. A true result reflects the moment of the call and can
    /// change right after, so a later Send can still fail.
    /// </summary>
    bool GetIsConnected();

    /// <summary>
    /// Exposes the generated gRPC HealthService client itself, so callers can make health calls
    /// with their own settings instead of going through CheckHealth.
    /// </summary>
    HealthService.HealthServiceClient GetHealthClient();

    /// <summary>
    /// Returns a Grpc.Core CallOptions value, the type CheckHealth takes, so a caller can fetch it
    /// here and pass it on.
    /// </summary>
    CallOptions GetCallOptions();

    /// <summary>
    /// Every Send method below has this shape: one request message, then optional Metadata headers,
    /// an optional deadline and a cancellation token. Left at the defaults, no headers are
    /// attached, no deadline is set, and the token is CancellationToken.None, so the caller cannot
    /// cancel the call. The reply is returned synchronously, so the calling thread waits for it.
    /// </summary>
    YarkonReply SendTrafficUrlBlock(TrafficSwgUrlBlock request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes SecurityEvent from the imported namespaces. The next method takes a different type,
    /// AgentSecurityEvent, which is named by its full namespace.
    /// </summary>
    YarkonReply SendSecurityEvent2(SecurityEvent request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    YarkonReply SendAgentSecurityEvent2(Com.EVBEZO.Yarkon.Agent.Events.Security.Events.AgentSecurityEvent request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    YarkonReply SendTrafficUrlWarn(TrafficSwgUrlWarn request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    YarkonReply SendNetworkChooseNetwork(NetworkChooseNetwork request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    YarkonReply SendNetworkConnectSuccess(NetworkConnectSuccess request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    YarkonReply SendNetworkConnectUserInitiated(NetworkConnectUserInitiated request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    YarkonReply SendNetworkConnectAppInitiated(NetworkConnectAppInitiated request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    YarkonReply SendNetworkConnectFailure(NetworkConnectFailure request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    YarkonReply SendNetworkDisconnectUserInitiated(NetworkDisconnectUserInitiated request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    YarkonReply SendNetworkPing(NetworkPing request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Login, login success and login failure each have their own message type, so an attempt and
    /// its outcome are sent as separate calls.
    /// </summary>
    YarkonReply SendSdpLogin(SdpLogin request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    YarkonReply SendSdpLoginSuccess(SdpLoginSuccess request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    YarkonReply SendSdpLoginFailed(SdpLoginFailed request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    YarkonReply SendSdpSocketDropped(SdpSocketDropped request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    YarkonReply SendDeviceRegister(DeviceRegister request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    YarkonReply SendDeviceRegisterFailed(DeviceRegisterFailed request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    YarkonReply SendDeviceRegisterSuccess(DeviceRegisterSuccess request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    YarkonReply SendSystemAwake(SystemAwake request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Here the method name and the message type diverge: SendSettingsDisableNotifications takes
    /// SettingsGeneralDisableNotifications. When tracing a message, search by parameter type rather
    /// than by method name.
    /// </summary>
    YarkonReply SendSettingsDisableNotifications(SettingsGeneralDisableNotifications request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    YarkonReply SendSettingsEnableNotifications(SettingsGeneralEnableNotifications request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    YarkonReply SendSettingsDisableAlwaysOn(SettingsNetworkDisableAlwaysOn request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    YarkonReply SendSettingsEnableTrustedNetworks(SettingsNetworkEnableTrustedNetworks request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// The trusted-network add and remove methods drop the Settings prefix from their names, while
    /// their message types keep SettingsNetwork.
    /// </summary>
    YarkonReply SendTrustedNetworkAdded(SettingsNetworkTrustedNetworkAdded request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    YarkonReply SendTrustedNetworkRemoved(SettingsNetworkTrustedNetworkRemoved request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    YarkonReply SendWorkspaceLogout(WorkspaceLogout request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// The three troubleshooting methods take message types that begin with
    /// SupportSupportRunTroubleshooting. Their method names use Started, Completed and Failed
    /// instead.
    /// </summary>
    YarkonReply SendTroubleshootingStarted(SupportSupportRunTroubleshootingStart request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    YarkonReply SendTroubleshootingCompleted(SupportSupportRunTroubleshootingCompleted request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    YarkonReply SendTroubleshootingFailed(SupportSupportRunTroubleshootingFailed request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    YarkonReply SendUserGuidesEntered(SupportUserGuidesEnter request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes TrafficMalwareProtectionInfectedPayload, another case where the method name does not
    /// follow the message type.
    /// </summary>
    YarkonReply SendMalwareInfected(TrafficMalwareProtectionInfectedPayload request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    YarkonReply SendMalwareScanSkipped(TrafficMalwareProtectionScanSkipped request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    YarkonReply SendSettingsDisableWifiSecurity(SettingsNetworkDisableWifiSecurity request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    YarkonReply SendSettingsEnableWifiSecurity(SettingsNetworkEnableWifiSecurity request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    YarkonReply SendSettingsEnableAlwaysOn(SettingsNetworkEnableAlwaysOn request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    YarkonReply SendSettingsVpnProtocolChanged(SettingsProtocolsVpnChanged request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    YarkonReply SendSupportChatStarted(SupportChatStart request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    YarkonReply SendNetworkDisconnectAppInitiated(NetworkDisconnectAppInitiated request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    YarkonReply SendSystemSleep(SystemSleep request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    YarkonReply SendWorkspaceLaunch(WorkspaceLaunch request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    YarkonReply SendSettingsDisableConnectOnLaunch(SettingsGeneralDisableConnectOnLaunch request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    YarkonReply SendSettingsEnableConnectOnLaunch(SettingsGeneralEnableConnectOnLaunch request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    YarkonReply SendSettingsDisableTrustedNetworks(SettingsNetworkDisableTrustedNetworks request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    YarkonReply SendSettingsCheckForUpdates(SettingsGeneralCheckForUpdates request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    YarkonReply SendWorkspaceWebAuthSuccess(WorkspaceWebAuthSuccess request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    YarkonReply SendBiGeneralEvent(BiGeneralEvent request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    YarkonReply SendDeviceDpcFailed(DeviceDpcFailed request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    YarkonReply SendBiGeneralErrorEvent(BiGeneralErrorEvent request, Grpc.Core.Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the Send methods, this takes one CallOptions value instead of separate headers,
    /// deadline and token. It returns a HealthCheckResponse rather than a YarkonReply.
    /// </summary>
    HealthCheckResponse CheckHealth(HealthCheckRequest request, CallOptions options);
}
