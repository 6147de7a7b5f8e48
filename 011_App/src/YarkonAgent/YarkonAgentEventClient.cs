/*
 * Wraps two gRPC clients, one for reporting agent events and one for health checks. The
 * constructor builds a GrpcConnection and a CallOptionsProvider, then calls InitializeChannels.
 * That method initializes both and, under a lock, creates the event client on the connection's
 * channel and the health client on the provider's channel. Every Send method is a blocking
 * pass-through to the matching call on the event client and returns its YarkonReply untouched.
 * CheckHealth instead builds a new health client on the connection's channel for each call, and
 * CallOptions asks the provider for options on each read.
 */
using Com.EVBEZO.Yarkon.Agent.Events;
using Com.EVBEZO.Yarkon.Agent.Health;
using Com.EVBEZO.Yarkon.Common;

namespace YarkonAgent;

public class YarkonAgentEventClient : AgentClientBase
{
    /// <summary>
    /// Created in InitializeChannels only when the connection's channel is non-null, and null until
    /// then. While it is null, every Send method throws NullReferenceException.
    /// </summary>
    private YarkonAgentService.YarkonAgentServiceClient agentClient;
    /// <summary>
    /// Built on the CallOptionsProvider's channel, not on the GrpcConnection's.
    /// </summary>
    private HealthService.HealthServiceClient healthClient;
    /// <summary>
    /// Serializes client creation in InitializeChannels so concurrent reinitializations don't
    /// interleave; the Send methods read agentClient without taking it.
    /// </summary>
    private readonly object syncRoot;
    private GrpcConnection connection;
    private CallOptionsProvider callOptionsProvider;
    /// <summary>
    /// Created once in the constructor via GetCurrentClassLogger; protected so subclasses can log
    /// through it.
    /// </summary>
    protected readonly NLog.Logger logger;

    /// <summary>
    /// The public setter lets a caller swap in another client, but a later InitializeChannels call
    /// overwrites it whenever the provider has a channel.
    /// </summary>
    public HealthService.HealthServiceClient HealthClient
    {
        get => healthClient;
        set => healthClient = value;
    }

    /// <summary>
    /// Nothing is cached here: each access calls GetCallOptions, so the result depends only on the
    /// provider's state at that moment.
    /// </summary>
    public Grpc.Core.CallOptions CallOptions => OptionsProvider.GetCallOptions();

    /// <summary>
    /// Owns the event service channel and is assigned only in the constructor, so it is non-null
    /// when InitializeChannels first runs from there.
    /// </summary>
    private GrpcConnection Connection
    {
        get => connection;
        set => connection = value;
    }

    /// <summary>
    /// Supplies both the health channel and per-call options, and is assigned only in the
    /// constructor.
    /// </summary>
    private CallOptionsProvider OptionsProvider
    {
        get => callOptionsProvider;
        set => callOptionsProvider = value;
    }

    /// <summary>
    /// Order matters here. syncRoot and logger must exist before InitializeChannels, which locks on
    /// the one and logs through the other. Both helpers must also be assigned, or it throws
    /// InvalidOperationException.
    /// </summary>
    public YarkonAgentEventClient()
    {
        syncRoot = new object();
        logger = NLog.LogManager.GetCurrentClassLogger();
        Connection = new GrpcConnection();
        OptionsProvider = new CallOptionsProvider();
        InitializeChannels();
    }

    /// <summary>
    /// Can be called again later to rebuild the clients. Each call reinitializes both helpers and
    /// replaces any client whose channel is now available, while a client whose channel is null
    /// keeps its previous instance.
    /// </summary>
    public void InitializeChannels()
    {
        lock (syncRoot)
        {
            // Both helpers are checked because both are dereferenced below. If either is null, an
            // error is logged and InvalidOperationException is thrown before anything is
            // initialized.
            if (Connection == null || OptionsProvider == null)
            {
                logger.Error("_grpcClientConnection is null. Ensure it is initialized before calling this method.");
                throw new System.InvalidOperationException("_grpcClientConnection is not initialized.");
            }
            // Initialize must run before the IsChannelNull checks, since those decide whether a
            // channel exists to build a client on.
            Connection.Initialize();
            OptionsProvider.Initialize();
            if (!Connection.IsChannelNull())
            {
                agentClient = new YarkonAgentService.YarkonAgentServiceClient(Connection.GetChannel());
            }
            if (!OptionsProvider.IsChannelNull())
            {
                // Assigned through the property, so it replaces any client a caller set through
                // the HealthClient setter.
                HealthClient = new HealthService.HealthServiceClient(OptionsProvider.GetChannel());
            }
        }
        // This check runs outside the lock, so another thread's reinitialization may change the
        // channels before this line. The message is written only when both channels exist, and it
        // reports agentClient.ToString() as the target.
        if (!Connection.IsChannelNull() && !OptionsProvider.IsChannelNull())
        {
            logger.Info("Created gRPC connection, channel target is " + agentClient.ToString() + " ");
        }
    }

    /// <summary>
    /// Like each Send method below, this is a synchronous unary call through agentClient. Null
    /// headers add no metadata and a null deadline means no deadline. A gRPC failure reaches the
    /// caller as RpcException, since nothing here catches it.
    /// </summary>
    public YarkonReply SendTrafficSwgUrlBlockEvent(TrafficSwgUrlBlock request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendTrafficSwgUrlBlockEvent(request, headers, deadline, cancellationToken);
    }

    /// <summary>
    /// agentClient is read without syncRoot, so a call racing InitializeChannels uses whichever
    /// client instance it saw, old or new.
    /// </summary>
    public YarkonReply SendSecurityEvent(SecurityEvent request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendSecurityEvent(request, headers, deadline, cancellationToken);
    }

    /// <summary>
    /// The deadline is an absolute point in time, not a timeout, and gRPC expects it in UTC. A
    /// caller who wants a five-second limit passes DateTime.UtcNow.AddSeconds(5).
    /// </summary>
    public YarkonReply SendTrafficSwgUrlWarnEvent(TrafficSwgUrlWarn request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendTrafficSwgUrlWarnEvent(request, headers, deadline, cancellationToken);
    }

    /// <summary>
    /// Cancelling the token aborts the in-flight call, which then fails with RpcException of status
    /// Cancelled instead of returning a reply.
    /// </summary>
    public YarkonReply SendNetworkChooseNetworkEvent(NetworkChooseNetwork request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendNetworkChooseNetworkEvent(request, headers, deadline, cancellationToken);
    }

    public YarkonReply SendNetworkConnectSuccessEvent(NetworkConnectSuccess request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendNetworkConnectSuccessEvent(request, headers, deadline, cancellationToken);
    }

    public YarkonReply SendNetworkConnectUserInitiatedEvent(NetworkConnectUserInitiated request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        // User-initiated and app-initiated connects are separate RPCs with separate message types;
        // picking the other forwarder sends a different RPC, not a flag.
        return agentClient.SendNetworkConnectUserInitiatedEvent(request, headers, deadline, cancellationToken);
    }

    public YarkonReply SendNetworkConnectAppInitiatedEvent(NetworkConnectAppInitiated request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendNetworkConnectAppInitiatedEvent(request, headers, deadline, cancellationToken);
    }

    public YarkonReply SendNetworkConnectFailureEvent(NetworkConnectFailure request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendNetworkConnectFailureEvent(request, headers, deadline, cancellationToken);
    }

    public YarkonReply SendNetworkDisconnectUserInitiatedEvent(NetworkDisconnectUserInitiated request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendNetworkDisconnectUserInitiatedEvent(request, headers, deadline, cancellationToken);
    }

    /// <summary>
    /// Blocks the calling thread for the full round trip, as all Send methods here do; no async
    /// variant is exposed.
    /// </summary>
    public YarkonReply SendNetworkPingEvent(NetworkPing request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendNetworkPingEvent(request, headers, deadline, cancellationToken);
    }

    /// <summary>
    /// The request is serialized during the call, so changing the object after this returns does
    /// not change what was sent.
    /// </summary>
    public YarkonReply SendSdpLoginEvent(SdpLogin request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendSdpLoginEvent(request, headers, deadline, cancellationToken);
    }

    public YarkonReply SendSdpLoginSuccessEvent(SdpLoginSuccess request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendSdpLoginSuccessEvent(request, headers, deadline, cancellationToken);
    }

    public YarkonReply SendSdpLoginFailedEvent(SdpLoginFailed request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendSdpLoginFailedEvent(request, headers, deadline, cancellationToken);
    }

    /// <summary>
    /// The server's YarkonReply comes back unchanged, as with every method here; this class neither
    /// inspects nor logs it.
    /// </summary>
    public YarkonReply SendSdpSocketDroppedEvent(SdpSocketDropped request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendSdpSocketDroppedEvent(request, headers, deadline, cancellationToken);
    }

    public YarkonReply SendDeviceRegisterEvent(DeviceRegister request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendDeviceRegisterEvent(request, headers, deadline, cancellationToken);
    }

    /// <summary>
    /// Registration success and failure each have their own method. Nothing here ties them to an
    /// earlier SendDeviceRegisterEvent call, so ordering is up to the caller.
    /// </summary>
    public YarkonReply SendDeviceRegisterFailedEvent(DeviceRegisterFailed request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendDeviceRegisterFailedEvent(request, headers, deadline, cancellationToken);
    }

    public YarkonReply SendDeviceRegisterSuccessEvent(DeviceRegisterSuccess request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendDeviceRegisterSuccessEvent(request, headers, deadline, cancellationToken);
    }

    /// <summary>
    /// Each Send method takes the generated overload's optional parameters in the same order, so
    /// callers can pass only the request and rely on the defaults.
    /// </summary>
    public YarkonReply SendSystemAwakeEvent(SystemAwake request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendSystemAwakeEvent(request, headers, deadline, cancellationToken);
    }

    public YarkonReply SendSettingsGeneralDisableNotificationsEvent(SettingsGeneralDisableNotifications request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendSettingsGeneralDisableNotificationsEvent(request, headers, deadline, cancellationToken);
    }

    public YarkonReply SendSettingsGeneralEnableNotificationsEvent(SettingsGeneralEnableNotifications request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendSettingsGeneralEnableNotificationsEvent(request, headers, deadline, cancellationToken);
    }

    /// <summary>
    /// Enable and disable settings events are separate RPCs; SendSettingsNetworkEnableAlwaysOnEvent
    /// further down is the counterpart of this one.
    /// </summary>
    public YarkonReply SendSettingsNetworkDisableAlwaysOnEvent(SettingsNetworkDisableAlwaysOn request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendSettingsNetworkDisableAlwaysOnEvent(request, headers, deadline, cancellationToken);
    }

    public YarkonReply SendSettingsNetworkEnableTrustedNetworksEvent(SettingsNetworkEnableTrustedNetworks request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendSettingsNetworkEnableTrustedNetworksEvent(request, headers, deadline, cancellationToken);
    }

    public YarkonReply SendSettingsNetworkTrustedNetworkAddedEvent(SettingsNetworkTrustedNetworkAdded request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendSettingsNetworkTrustedNetworkAddedEvent(request, headers, deadline, cancellationToken);
    }

    public YarkonReply SendSettingsNetworkTrustedNetworkRemovedEvent(SettingsNetworkTrustedNetworkRemoved request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendSettingsNetworkTrustedNetworkRemovedEvent(request, headers, deadline, cancellationToken);
    }

    /// <summary>
    /// The default CancellationToken never cancels, so a call made with defaults ends only on a
    /// reply, a deadline passed in, or a gRPC error.
    /// </summary>
    public YarkonReply SendWorkspaceLogoutEvent(WorkspaceLogout request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendWorkspaceLogoutEvent(request, headers, deadline, cancellationToken);
    }

    public YarkonReply SendSupportSupportRunTroubleshootingStartEvent(SupportSupportRunTroubleshootingStart request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendSupportSupportRunTroubleshootingStartEvent(request, headers, deadline, cancellationToken);
    }

    public YarkonReply SendSupportSupportRunTroubleshootingCompletedEvent(SupportSupportRunTroubleshootingCompleted request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendSupportSupportRunTroubleshootingCompletedEvent(request, headers, deadline, cancellationToken);
    }

    public YarkonReply SendSupportSupportRunTroubleshootingFailedEvent(SupportSupportRunTroubleshootingFailed request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendSupportSupportRunTroubleshootingFailedEvent(request, headers, deadline, cancellationToken);
    }

    public YarkonReply SendSupportUserGuidesEnterEvent(SupportUserGuidesEnter request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendSupportUserGuidesEnterEvent(request, headers, deadline, cancellationToken);
    }

    /// <summary>
    /// Method and message names match the generated client one to one. Adding an event means adding
    /// a forwarding method here with the new request type.
    /// </summary>
    public YarkonReply SendTrafficMalwareProtectionInfectedPayloadEvent(TrafficMalwareProtectionInfectedPayload request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendTrafficMalwareProtectionInfectedPayloadEvent(request, headers, deadline, cancellationToken);
    }

    public YarkonReply SendTrafficMalwareProtectionScanSkippedEvent(TrafficMalwareProtectionScanSkipped request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendTrafficMalwareProtectionScanSkippedEvent(request, headers, deadline, cancellationToken);
    }

    public YarkonReply SendSettingsNetworkDisableWifiSecurityEvent(SettingsNetworkDisableWifiSecurity request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendSettingsNetworkDisableWifiSecurityEvent(request, headers, deadline, cancellationToken);
    }

    public YarkonReply SendSettingsNetworkEnableWifiSecurityEvent(SettingsNetworkEnableWifiSecurity request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendSettingsNetworkEnableWifiSecurityEvent(request, headers, deadline, cancellationToken);
    }

    public YarkonReply SendSettingsNetworkEnableAlwaysOnEvent(SettingsNetworkEnableAlwaysOn request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendSettingsNetworkEnableAlwaysOnEvent(request, headers, deadline, cancellationToken);
    }

    /// <summary>
    /// None of the forwarders use the CallOptions property; options from the provider apply only
    /// where a caller passes them in, as with CheckHealth.
    /// </summary>
    public YarkonReply SendSettingsProtocolsVpnChangedEvent(SettingsProtocolsVpnChanged request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendSettingsProtocolsVpnChangedEvent(request, headers, deadline, cancellationToken);
    }

    public YarkonReply SendSupportChatStartEvent(SupportChatStart request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendSupportChatStartEvent(request, headers, deadline, cancellationToken);
    }

    public YarkonReply SendNetworkDisconnectAppInitiatedEvent(NetworkDisconnectAppInitiated request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendNetworkDisconnectAppInitiatedEvent(request, headers, deadline, cancellationToken);
    }

    /// <summary>
    /// SendSystemAwakeEvent above is its counterpart. Neither method checks or records system
    /// state; both only forward.
    /// </summary>
    public YarkonReply SendSystemSleepEvent(SystemSleep request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendSystemSleepEvent(request, headers, deadline, cancellationToken);
    }

    public YarkonReply SendWorkspaceLaunchEvent(WorkspaceLaunch request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendWorkspaceLaunchEvent(request, headers, deadline, cancellationToken);
    }

    public YarkonReply SendSettingsGeneralDisableConnectOnLaunchEvent(SettingsGeneralDisableConnectOnLaunch request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendSettingsGeneralDisableConnectOnLaunchEvent(request, headers, deadline, cancellationToken);
    }

    public YarkonReply SendSettingsGeneralEnableConnectOnLaunchEvent(SettingsGeneralEnableConnectOnLaunch request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendSettingsGeneralEnableConnectOnLaunchEvent(request, headers, deadline, cancellationToken);
    }

    /// <summary>
    /// Counterpart of SendSettingsNetworkEnableTrustedNetworksEvent higher up. The pairs are not
    /// grouped in this file, so search by suffix when changing one.
    /// </summary>
    public YarkonReply SendSettingsNetworkDisableTrustedNetworksEvent(SettingsNetworkDisableTrustedNetworks request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendSettingsNetworkDisableTrustedNetworksEvent(request, headers, deadline, cancellationToken);
    }

    public YarkonReply SendSettingsGeneralCheckForUpdatesEvent(SettingsGeneralCheckForUpdates request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendSettingsGeneralCheckForUpdatesEvent(request, headers, deadline, cancellationToken);
    }

    public YarkonReply SendWorkspaceWebAuthSuccessEvent(WorkspaceWebAuthSuccess request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendWorkspaceWebAuthSuccessEvent(request, headers, deadline, cancellationToken);
    }

    /// <summary>
    /// The method keeps the client's SendBIGeneralEvent spelling, while its message type is
    /// BiGeneralEvent.
    /// </summary>
    public YarkonReply SendBIGeneralEvent(BiGeneralEvent request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendBIGeneralEvent(request, headers, deadline, cancellationToken);
    }

    /// <summary>
    /// Shares agentClient and its channel with every other Send method, so if that channel is down,
    /// all of them fail together.
    /// </summary>
    public YarkonReply SendDeviceDpcFailedEvent(DeviceDpcFailed request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendDeviceDpcFailedEvent(request, headers, deadline, cancellationToken);
    }

    public YarkonReply SendBIGeneralErrorEvent(BiGeneralErrorEvent request, Grpc.Core.Metadata headers = null, System.Nullable<System.DateTime> deadline = default, System.Threading.CancellationToken cancellationToken = default)
    {
        return agentClient.SendBIGeneralErrorEvent(request, headers, deadline, cancellationToken);
    }

    /// <summary>
    /// Unlike HealthClient, which sits on the provider's channel, this builds a new health client
    /// on Connection's channel for each call. It also uses the caller's CallOptions, not the
    /// CallOptions property.
    /// </summary>
    public HealthCheckResponse CheckHealth(HealthCheckRequest request, Grpc.Core.CallOptions options)
    {
        // Check is the blocking form, so the caller waits for a HealthCheckResponse or gets an
        // RpcException.
        return new HealthService.HealthServiceClient(Connection.GetChannel()).Check(request, options);
    }
}
