using System;
using System.Threading;
using Com.EVBEZO.Yarkon.Agent.Events.Security.Events;
using Com.EVBEZO.Yarkon.Agent.Health;
using Com.EVBEZO.Yarkon.Common;
using Grpc.Core;
using YarkonEvents;

namespace AgentEvents.Publishing;

/// <summary>
/// Contract for the client that forwards usage and security events to the local telemetry agent
/// over gRPC and exposes its health service.
/// </summary>
public interface IYarkonEventsClient
{
    /// <summary>
    /// Generic entry point for an event wrapper; the typed Send methods below each carry one
    /// concrete message type.
    /// </summary>
    void PublishEvent(IDeviceContextState evt);
    /// <summary>
    /// Handlers are raised on connection state changes; remove them with the matching Remove call
    /// to avoid keeping subscribers alive.
    /// </summary>
    void AddStateChangedHandler(EventHandler handler);
    void RemoveStateChangedHandler(EventHandler handler);
    /// <summary>
    /// Rebuilds the connection to the agent; callers use it after a state change or a failed send.
    /// </summary>
    void Reconnect();
    /// <summary>
    /// Reports the current connection state, which can change right after the call returns.
    /// </summary>
    bool IsConnected();
    /// <summary>
    /// Gives direct access to the health service client, so callers can issue health calls outside
    /// the typed Send methods.
    /// </summary>
    HealthService.HealthServiceClient HealthClient();
    /// <summary>
    /// Call options the client applies by default, for callers that build their own calls against
    /// HealthClient.
    /// </summary>
    CallOptions DefaultCallOptions();
    /// <summary>
    /// Every typed Send method follows the gRPC stub shape: optional headers, an optional deadline
    /// and a cancellation token, all defaulted so callers can pass only the message.
    /// </summary>
    YarkonReply SendTrafficUrlBlock(global::Com.EVBEZO.Yarkon.Agent.Events.TrafficSwgUrlBlock message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendSecurityEvent(global::Com.EVBEZO.Yarkon.Agent.Events.SecurityEvent message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    /// <summary>
    /// Unlike its neighbours this takes the agent security event type from the Security.Events
    /// namespace, not the Agent.Events one.
    /// </summary>
    YarkonReply SendAgentSecurityEvent(AgentSecurityEvent message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendTrafficUrlWarn(global::Com.EVBEZO.Yarkon.Agent.Events.TrafficSwgUrlWarn message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendNetworkChooseNetwork(global::Com.EVBEZO.Yarkon.Agent.Events.NetworkChooseNetwork message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendNetworkConnectSuccess(global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectSuccess message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendNetworkConnectUserInitiated(global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectUserInitiated message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendNetworkConnectAppInitiated(global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectAppInitiated message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendNetworkConnectFailure(global::Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectFailure message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendNetworkDisconnectUserInitiated(global::Com.EVBEZO.Yarkon.Agent.Events.NetworkDisconnectUserInitiated message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendNetworkPing(global::Com.EVBEZO.Yarkon.Agent.Events.NetworkPing message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendSdpLogin(global::Com.EVBEZO.Yarkon.Agent.Events.SdpLogin message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendSdpLoginSuccess(global::Com.EVBEZO.Yarkon.Agent.Events.SdpLoginSuccess message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendSdpLoginFailed(global::Com.EVBEZO.Yarkon.Agent.Events.SdpLoginFailed message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendSdpSocketDropped(global::Com.EVBEZO.Yarkon.Agent.Events.SdpSocketDropped message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendDeviceRegister(global::Com.EVBEZO.Yarkon.Agent.Events.DeviceRegister message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendDeviceRegisterFailed(global::Com.EVBEZO.Yarkon.Agent.Events.DeviceRegisterFailed message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendDeviceRegisterSuccess(global::Com.EVBEZO.Yarkon.Agent.Events.DeviceRegisterSuccess message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendSystemAwake(global::Com.EVBEZO.Yarkon.Agent.Events.SystemAwake message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendSettingsGeneralDisableNotifications(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableNotifications message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendSettingsGeneralEnableNotifications(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableNotifications message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendSettingsNetworkDisableAlwaysOn(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkDisableAlwaysOn message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendSettingsNetworkEnableTrustedNetworks(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkEnableTrustedNetworks message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendSettingsNetworkTrustedNetworkAdded(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkTrustedNetworkAdded message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendSettingsNetworkTrustedNetworkRemoved(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkTrustedNetworkRemoved message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendWorkspaceLogout(global::Com.EVBEZO.Yarkon.Agent.Events.WorkspaceLogout message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    /// <summary>
    /// The three troubleshooting methods report start, completion and failure of one run, so a
    /// started run should end in exactly one of the other two.
    /// </summary>
    YarkonReply SendTroubleshootingStart(global::Com.EVBEZO.Yarkon.Agent.Events.SupportSupportRunTroubleshootingStart message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendTroubleshootingCompleted(global::Com.EVBEZO.Yarkon.Agent.Events.SupportSupportRunTroubleshootingCompleted message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendTroubleshootingFailed(global::Com.EVBEZO.Yarkon.Agent.Events.SupportSupportRunTroubleshootingFailed message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendUserGuidesEnter(global::Com.EVBEZO.Yarkon.Agent.Events.SupportUserGuidesEnter message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendMalwareInfectedPayload(global::Com.EVBEZO.Yarkon.Agent.Events.TrafficMalwareProtectionInfectedPayload message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendMalwareScanSkipped(global::Com.EVBEZO.Yarkon.Agent.Events.TrafficMalwareProtectionScanSkipped message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendSettingsNetworkDisableWifiSecurity(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkDisableWifiSecurity message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendSettingsNetworkEnableWifiSecurity(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkEnableWifiSecurity message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendSettingsNetworkEnableAlwaysOn(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkEnableAlwaysOn message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendSettingsProtocolsVpnChanged(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsProtocolsVpnChanged message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendSupportChatStart(global::Com.EVBEZO.Yarkon.Agent.Events.SupportChatStart message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendNetworkDisconnectAppInitiated(global::Com.EVBEZO.Yarkon.Agent.Events.NetworkDisconnectAppInitiated message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendSystemSleep(global::Com.EVBEZO.Yarkon.Agent.Events.SystemSleep message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendWorkspaceLaunch(global::Com.EVBEZO.Yarkon.Agent.Events.WorkspaceLaunch message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendSettingsGeneralDisableConnectOnLaunch(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableConnectOnLaunch message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendSettingsGeneralEnableConnectOnLaunch(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableConnectOnLaunch message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendSettingsNetworkDisableTrustedNetworks(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkDisableTrustedNetworks message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendSettingsGeneralCheckForUpdates(global::Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralCheckForUpdates message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendWorkspaceWebAuthSuccess(global::Com.EVBEZO.Yarkon.Agent.Events.WorkspaceWebAuthSuccess message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    /// <summary>
    /// The two general Bi methods carry events and errors that have no dedicated message type of
    /// their own.
    /// </summary>
    YarkonReply SendBiGeneralEvent(global::Com.EVBEZO.Yarkon.Agent.Events.BiGeneralEvent message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendDeviceDpcFailed(global::Com.EVBEZO.Yarkon.Agent.Events.DeviceDpcFailed message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    YarkonReply SendBiGeneralErrorEvent(global::Com.EVBEZO.Yarkon.Agent.Events.BiGeneralErrorEvent message, Metadata headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default(CancellationToken));
    /// <summary>
    /// Takes explicit call options rather than the defaulted header, deadline and token parameters
    /// of the Send methods.
    /// </summary>
    HealthCheckResponse CheckHealth(global::Com.EVBEZO.Yarkon.Agent.Health.HealthCheckRequest request, CallOptions options);
}
