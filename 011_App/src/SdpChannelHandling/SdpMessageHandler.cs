/*
 * Routes messages and state events from an SDP channel into the rest of the service. Configuration
 * messages are written to the config manager as one layer, and the merged JSON it returns is
 * deserialized and applied. Channel and service-connection events update the user profile, VPN
 * client, routes, WebApi statics and UI callbacks. DPC state messages drive the security checker
 * through a wait-then-run task chain. The last service-connection state is cached so it can be
 * replayed when UI callbacks attach, and it is cleared whenever a TLS session is created or the
 * channel reopens. After every message that passes the filter, sign-out conditions are checked,
 * whether or not handling succeeded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using App.UserProfiles;
using ConfigManagerApi.Constants;
using Newtonsoft.Json;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Osquery;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Sdp.Models;
using DorlaTor.Core.SupportTools;
using DorlaTor.Core.SwgAlwaysOn;
using DorlaTor.Core.Vpn;
using DorlaTor.Core.WebApiForSmb;
using DorlaTor.Core.WebApiForSmb.AppSync;
using DorlaTor.Core.WebApiInterface;
using static DorlaTor.Core.Extensions.EnumExtensions;
using sdpv2.api.model;

namespace SdpChannelHandling
{
    public partial class SdpMessageHandler
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly IServiceConfigSvc serviceConfigSvc;
        private readonly UserProfileService userProfileService;
        private readonly ConnectivityMonitor connectivityMonitor;
        private readonly ILoginSvc loginSvc;
        private readonly SwgPolicyService swgPolicyService;
        private readonly GlobalConfigManager globalConfigManager;
        private readonly RoutesManager routesManager;
        private readonly HostNetworkInfo hostNetworkInfo;
        private readonly object networkLock;
        /// <summary>
        /// Filled only by LoadSdpCodes from the event source's ids that TryMapEventId recognizes,
        /// and handed out read-only by GetSdpCodes; entries are appended without a duplicate check.
        /// </summary>
        private readonly List<SdpCode> sdpCodes;
        /// <summary>
        /// Token source for the current wait on a DPC check that is already running;
        /// WaitForRunningDpcChecksAsync cancels the previous source and replaces it each time it
        /// has to wait.
        /// </summary>
        private CancellationTokenSource dpcWaitCancellation;
        private AppSettingsSync appSettingsSync;
        private IPAddress cachedFirstAddress;
        private IPAddress cachedSecondAddress;
        private int cachedIndex;
        private string cachedName;

        private readonly List<IDisposable> subscriptions;
        private readonly DeviceInfo deviceInfo;
        private readonly TrustedServerManager trustedServerManager;
        private readonly CallbackHolder<ISvcToUiCallbacks> callbackHolder;
        private readonly ISdpChannel<SdpChannelState> sdpChannel;
        private readonly SdpEventSource sdpEventSource;
        private readonly IVpnClient vpnClient;
        private readonly SecurityChecker securityChecker;
        private readonly VpnService vpnService;
        /// <summary>
        /// Last state from a Yarkon_v2_service_connection_OnUpdate message. It is null until the
        /// first such message and is reset to null in OnCreateTlsSession and OnSdpChannelReopened,
        /// so OnUiCallbacksAttached replays only a state from the current session.
        /// </summary>
        private ServiceConnectionState serviceConnectionState;
        /// <summary>
        /// Serializes applying the SWG policy together with the matching UI notification, so two
        /// SWG updates handled at the same time cannot interleave these steps.
        /// </summary>
        private readonly object swgLock;
        private readonly LogCollector logCollector;
        /// <summary>
        /// Set only by MarkInitialized, which carries Conditional("SDPV2"); in builds without that
        /// symbol the call is removed and this stays false.
        /// </summary>
        private bool isInitialized;
        /// <summary>
        /// RequestIds of log-collection requests already started, used to collect at most once per
        /// id; lookups are linear and entries are never removed.
        /// </summary>
        private readonly List<string> handledLogRequestIds;
        private readonly PreLoginState preLoginState;
        private readonly ConfigManager configManager;

        private CallbackHolder<ISvcToUiCallbacks> GetCallbackHolder()
        {
            return callbackHolder;
        }

        public IReadOnlyList<SdpCode> GetSdpCodes()
        {
            return sdpCodes.AsReadOnly();
        }

        /// <summary>
        /// Returns null when the holder is null or when its call yields null; every caller uses ?.
        /// so a null target simply skips that UI notification.
        /// </summary>
        public ISvcToUiCallbacks GetUiCallbackTarget()
        {
            return GetCallbackHolder()?.t4MMPFxDYqZ();
        }

        private ISdpChannel<SdpChannelState> GetSdpChannel()
        {
            return sdpChannel;
        }

        private IVpnClient GetVpnClient()
        {
            return vpnClient;
        }

        private SecurityChecker GetSecurityChecker()
        {
            return securityChecker;
        }

        private VpnService GetVpnService()
        {
            return vpnService;
        }

        /// <summary>
        /// Fields are set and every event handler is attached here, so handlers such as
        /// OnSdpChannelMessageReceived can run only on an instance that went through this
        /// constructor.
        /// </summary>
        public SdpMessageHandler(CallbackHolder<ISvcToUiCallbacks> callbackHolder, ISdpChannel<SdpChannelState> sdpChannel,
            SdpEventSource sdpEventSource, IServiceConfigSvc serviceConfigSvc,
            IVpnClient vpnClient, SecurityChecker securityChecker, VpnService vpnService, UserProfileService userProfileService, ILoginSvc loginSvc,
            ConnectivityMonitor connectivityMonitor, SwgPolicyService swgPolicyService, TrustedServerManager trustedServerManager, LogCollector logCollector,
            GlobalConfigManager globalConfigManager,
            RoutesManager routesManager,
            HostNetworkInfo hostNetworkInfo,
            DeviceInfo deviceInfo,
            AppSettingsSync appSettingsSync,
            PreLoginState preLoginState,
            ConfigManager configManager)
        {
            // Collections and locks are created before any handler is attached, so a handler that
            // fires early never sees them as null.
            networkLock = new object();
            sdpCodes = new List<SdpCode>();
            cachedIndex = -1;
            subscriptions = new List<IDisposable>();
            swgLock = new object();
            handledLogRequestIds = new List<string>();

            this.callbackHolder = callbackHolder;
            this.sdpChannel = sdpChannel;
            this.sdpEventSource = sdpEventSource;
            this.vpnClient = vpnClient;
            this.securityChecker = securityChecker;
            this.vpnService = vpnService;
            this.userProfileService = userProfileService;
            this.serviceConfigSvc = serviceConfigSvc;
            this.loginSvc = loginSvc;
            this.connectivityMonitor = connectivityMonitor;
            this.swgPolicyService = swgPolicyService;
            this.hostNetworkInfo = hostNetworkInfo;
            this.logCollector = logCollector;
            this.deviceInfo = deviceInfo;
            this.appSettingsSync = appSettingsSync;
            this.preLoginState = preLoginState;
            // Hands OnUiCallbacksAttached to the callback holder; that handler pushes the current
            // channel, DPC, SWG and user state to the UI target.
            GetCallbackHolder().fbpMj7jMgiT(OnUiCallbacksAttached);
            sdpChannel.MessageReceived += OnSdpChannelMessageReceived;
            sdpChannel.Transitioned += OnSdpChannelTransitioned;
            sdpChannel.Reopened += OnSdpChannelReopened;
            sdpChannel.ExceptionOnOpening += OnSdpChannelExceptionOnOpening;
            sdpChannel.OnCreateTlsSession += OnCreateTlsSession;
            sdpChannel.OnTlsSessionHostResolved += OnTlsSessionHostResolved;
            // Connectivity changes are forwarded to the UI through OnConnectivityChanged; the
            // subscription is kept in the list below so it stays referenced.
            var connectivitySubscription = this.connectivityMonitor.eBnMNrKTQxC().Subscribe(OnConnectivityChanged);
            // Replaces the empty list created above with one that holds the connectivity
            // subscription.
            subscriptions = new List<IDisposable>
            {
                connectivitySubscription
            };

            this.trustedServerManager = trustedServerManager;
            this.globalConfigManager = globalConfigManager;
            this.routesManager = routesManager;
            this.configManager = configManager;
            // This call is compiled in only when SDPV2 is defined, because of the Conditional
            // attribute on MarkInitialized.
            MarkInitialized();
        }

        public bool IsInitialized()
        {
            return isInitialized;
        }

        /// <summary>
        /// With Conditional, calls to this method and the evaluation of their arguments are removed
        /// entirely when SDPV2 is not defined.
        /// </summary>
        [Conditional("SDPV2")]
        private void MarkInitialized()
        {
            isInitialized = true;
        }

        /// <summary>
        /// Also Conditional on SDPV2. A null id collection returns early and leaves sdpCodes
        /// unchanged; ids that TryMapEventId does not know are skipped, and calling this twice
        /// appends the same codes again.
        /// </summary>
        [Conditional("SDPV2")]
        private void LoadSdpCodes()
        {
            var subscriptions = sdpEventSource.vPpMNTMbA2D();
            if (subscriptions == null)
            {
                return;
            }

            foreach (var subscription in subscriptions)
            {
                if (TryMapEventId(subscription, out var sdpCode))
                {
                    sdpCodes.Add(sdpCode);
                }
            }
        }

        /// <summary>
        /// Recognizes exactly two GUIDs, the SWG and global-config update ids; any other id sets
        /// sdpCode to default and returns false.
        /// </summary>
        private static bool TryMapEventId(Guid eventId, out SdpCode sdpCode)
        {
            if (eventId == event_ids.EVENT_ID_SDPV2_SWG_ON_UPDATE)
            {
                sdpCode = SdpCode.Yarkon_v2_swg_OnUpdate;
                return true;
            }

            if (eventId == event_ids.EVENT_ID_SDPV2_GLOBAL_CONFIG_ON_UPDATE)
            {
                sdpCode = SdpCode.Yarkon_v2_global_config_OnUpdate;
                return true;
            }

            sdpCode = default(SdpCode);
            return false;
        }

        /// <summary>
        /// The address is passed to the service config and the routes manager first. One of three
        /// branches then runs depending on ojhMj2BEaoZ and the VPN state, with each branch only
        /// initializing or logging. Last, a route to the SDP host is requested whether or not an
        /// earlier step failed. Exceptions from the initialization step and from route creation are
        /// logged and never propagated to the channel.
        /// </summary>
        private void OnTlsSessionHostResolved(string hostAddress)
        {
            serviceConfigSvc.SetHostAddress(hostAddress);
            routesManager.pWNMAYCG1tR(hostAddress);
            if (!routesManager.ojhMj2BEaoZ())
            {
                Logger.Info("SDP_CHNL: First iteration of routes manager, retrieving settings...");
                try
                {
                    routesManager.dEyMjIlb2p6();
                }
                catch (Exception e)
                {
                    Logger.Warn(e, "SDP_CHNL: Failed to initialize default network information details");
                }
            }
            else if (GetVpnService().CurrentConnectionState == VPNConnectionState.Disconnected)
            {
                if (!routesManager.jhYMjvA2oD0())
                {
                    Logger.Info("Network " + routesManager.Lw0MjX82fHV() + " routes weren't updated");
                }
                else
                {
                    Logger.Info("Network " + routesManager.Lw0MjX82fHV() + " is missing.");
                }
            }
            else
            {
                Logger.Info("VPN is connected, skipping UpdateNetworkDetails in SDP handler");
            }

            try
            {
                // Runs after the branch above in every case, so the route is attempted even when
                // initialization threw.
                var result = routesManager.PN6Mjw87i1t(hostAddress, false);
                Logger.Info($"SDP route to {hostAddress} added: {result}");
            }
            catch (Exception e)
            {
                Logger.Warn(e, "SDP_CHNL: Failed to create IP route to SDP server at: " + hostAddress);
            }
        }

        /// <summary>
        /// Decides from the channel's current State rather than the transition tuple. Connected
        /// ends the UI recovery indication, and every other state begins it. Only Disconnected also
        /// resets the security checker.
        /// </summary>
        private void OnSdpChannelTransitioned(object sender, (SdpChannelState oldState, SdpChannelState newState) transition)
        {
            if (GetSdpChannel().State == SdpChannelState.Connected)
            {
                GetUiCallbackTarget()?.OnSdpChannelRecoveryEnded();
            }
            else
            {
                GetUiCallbackTarget()?.OnSdpChannelRecoveryBegan();
            }

            if (GetSdpChannel().State == SdpChannelState.Disconnected)
            {
                // The status is read for the log before it is reset to NotStarted, so the message
                // shows the value from before the reset.
                Logger.Info(
                    $"Stopping DPC Security Checks (previous Security Checks status {GetSecurityChecker().Ig7x1ao1rd()})");
                GetSecurityChecker().rSsxxg5i51(SecurityCheckStatus.NotStarted);
                GetSecurityChecker().uFoxXWIIKV();
            }
        }

        /// <summary>
        /// Replays current state to a UI that has just attached. The service connection is sent
        /// only if a state is cached, recovery ended or began follows the channel state, and DPC
        /// success is sent only when it is recorded. SWG state is always sent with IsError false,
        /// followed by the user state and plan.
        /// </summary>
        private void OnUiCallbacksAttached(object sender, EventArgs args)
        {
            if (serviceConnectionState != null)
            {
                GetUiCallbackTarget()?.OnSdpServiceConnectionUpdate(new OnSdpServiceConnectionUpdateArgs(serviceConnectionState,
                    GetVpnService().CurrentConnectionState == VPNConnectionState.Connected));
            }

            if (GetSdpChannel().State == SdpChannelState.Connected)
            {
                GetUiCallbackTarget()?.OnSdpChannelRecoveryEnded();
            }
            else
            {
                GetUiCallbackTarget()?.OnSdpChannelRecoveryBegan();
            }

            // DpcCheckSucceeded is compared with true, so null (not checked or cleared) and false
            // both skip the replay; a failure is not replayed here.
            if (GetVpnClient().DpcCheckSucceeded == true)
            {
                GetUiCallbackTarget()?.OnSecurityCheckCompleted(new OnSecurityCheckCompletedArgs(true, null));
            }

            GetUiCallbackTarget()?.OnSwgEnabledChanged(new SwgStateAndError()
            {
                Enabled = GetVpnClient().IsSwgEnabled,
                IsError = false
            });
            GetUiCallbackTarget()?.OnChannelUpdate(new OnChannelUpdateArgs(GetVpnClient().UserState, GetVpnClient().PlanId));
        }

        /// <summary>
        /// Only exceptions that SdpSignoutConditions classifies as sign-out causes log the user
        /// out; the returned task is not awaited.
        /// </summary>
        private void OnSdpChannelExceptionOnOpening(Exception exception)
        {
            if (SdpSignoutConditions.CausesSignOut(exception, out SdpSignoutConditionNotification notification))
            {
                loginSvc.Logout(notification);
            }
        }

        /// <summary>
        /// A new TLS session invalidates the cached service-connection state, so it is not replayed
        /// to a UI until a fresh update arrives.
        /// </summary>
        private void OnCreateTlsSession(string hostAddress)
        {
            serviceConnectionState = null;
        }

        /// <summary>
        /// Blocks for up to 2000 ms until the channel has a connection. It then stores the raw JSON
        /// as the Device layer, reads back the merged DeviceWithUserOverrides JSON and applies it
        /// as both the app config and the global config. Any exception, including the timeout,
        /// propagates to OnSdpChannelMessageReceived, which logs it.
        /// </summary>
        private void HandleGlobalConfigUpdate(SdpChannel channel, string json)
        {
            ChannelConnection channelConnection = null;
            // SpinUntil polls the lambda, which assigns channel.Connection on each pass, and
            // returns after 2000 ms at most; the connection itself serves only as this readiness
            // gate here.
            SpinWait.SpinUntil(() => (channelConnection = channel.Connection) != null, 2000);
            if (channelConnection == null)
            {
                throw new TimeoutException(
                    "Failed to update networks due to SDP Channel connection not being updated in time.");
            }

            Logger.Info("GlobalConfig processed by SDPv1");

            configManager.HSCMjHiKU45(CMConfigurationSource.Device, json);
            // From here on the merged JSON replaces the raw message content, so user overrides are
            // included in what is deserialized.
            json = configManager.qaEMjJGu2Mq(CMConfigurationSource.DeviceWithUserOverrides);

            if (string.IsNullOrEmpty(json))
            {
                throw new Exception(
                    "[SDPv1] Failed to get global configuration from configuration manager");
            }

            // The same merged JSON is deserialized twice, once into SdpAppConfig for WebApi and
            // the UI, and once into GlobalConfig, which is saved under the current user SID.
            var appConfig = JsonHelper.DeserializeAndVerify<SdpAppConfig>(json);
            WebApi.AppConfig = appConfig;
            var globalConfig = JsonHelper.DeserializeAndVerify<GlobalConfig>(json);
            globalConfigManager.SaveConfig(GetVpnClient().UserSid, globalConfig);
            GetVpnClient().SetDefaultRotationInterval();
            var serviceSetting = serviceConfigSvc;
            // Blank resolvers are dropped: a primary of "a" with an empty secondary yields ["a"],
            // and two blank values yield an empty array.
            var serviceRuntimeSettings = new ServiceRuntimeSettings()
            {
                NetworkDomainNameResolvers = new[]
                {
                    WebApi.AppConfig.PrimaryNetworkIpResolver,
                    WebApi.AppConfig.SecondaryNetworkIpResolver
                }.Where(str => !string.IsNullOrWhiteSpace(str)).ToArray(),
                OpenVpnConfigTemplate = WebApi.AppConfig.OpenVpnConfigTemplate
            };
            serviceSetting.SetRuntimeSettings(serviceRuntimeSettings);

            // The troubleshooting override is applied after the runtime settings are built and
            // before the UI is notified.
            var latestVersionOverride = Troubleshooting.OverrideLatestVersion();
            if (!string.IsNullOrEmpty(latestVersionOverride))
            {
                ((SdpAppConfig)WebApi.AppConfig).LatestVersion = Troubleshooting.OverrideLatestVersion();
            }

            GetUiCallbackTarget()?.OnAppConfigReceived(appConfig);
        }

        /// <summary>
        /// Unlike the global-config path, every failure here is caught and logged inside this
        /// method, so it never reaches the outer message handler. The config is merged and
        /// deserialized before waiting for the connection, because the connection is needed only
        /// for its UserId.
        /// </summary>
        private void HandleSwgUpdate(SdpChannel channel, string json)
        {
            // The complete SWG JSON is written to the debug log.
            Logger.Debug("SWG SWG_OnUpdate (" + json + ")");

            try
            {
                configManager.HSCMjHiKU45(CMConfigurationSource.Device_swg, json);
                json = configManager.qaEMjJGu2Mq(CMConfigurationSource.DeviceWithUserOverrides_swg);

                if (string.IsNullOrEmpty(json))
                {
                    throw new Exception("[SDPv1] Failed to get SWG configuration from configuration manager");
                }

                var swgState = JsonConvert.DeserializeObject<SWGState>(json);

                Logger.Info("SwgPolicy processed by SDPv1");

                ChannelConnection channelConnection = null;
                SpinWait.SpinUntil(() => (channelConnection = channel.Connection) != null, 2000);
                if (channelConnection == null)
                {
                    throw new TimeoutException(
                        "Failed to update SWG policy due to SDP Channel connection not being updated in time.");
                }

                lock (swgLock)
                {
                    // With a null swgPolicyService the policy call is skipped, but the UI is still
                    // notified.
                    swgPolicyService?.vRYo8KNCbM(swgState.Enabled, channelConnection.ChannelState.UserId,
                        userProfileService.GetUserProfile()?.TenantId, GetVpnClient().InstallationId, null);
                    // The UI gets the VPN client's IsSwgEnabled value read after the policy call,
                    // not swgState.Enabled taken directly.
                    GetUiCallbackTarget()?.OnSwgEnabledChanged(new SwgStateAndError()
                    {
                        Enabled = GetVpnClient().IsSwgEnabled,
                        IsError = false
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error updating swg");
            }
        }

        /// <summary>
        /// An async void event handler, so callers cannot await it or catch its exceptions. Each
        /// block below tests message.Code on its own, and errors thrown inside the try are logged
        /// by the catch. The sign-out check at the end runs for every message that the filter lets
        /// through.
        /// </summary>
        private async void OnSdpChannelMessageReceived(object sender, Message message)
        {
            // The sender must be an SdpChannel; the cast sits outside the try, so a different
            // sender type throws out of this async void handler.
            var sdpChannel = (SdpChannel)sender;
            Logger.Trace($"SdpMESSAGE ({message.Code})");

            try
            {
                // A filtered message returns from the whole method, so the sign-out check at the
                // end is skipped as well.
                if (SdpMessageFilter.hqsP3XmFRV(message, sdpChannel.Connection, preLoginState))
                {
                    Logger.Trace(
                        $"Skipping OnSdpChannelOnMessageReceived({message.Code}) due to QuickServiceRestartLoginFix");
                    return;
                }

                // Applies VPN settings: waits for the connection, stores the content as the User
                // layer, reads the merged user-profile JSON, applies it, then updates trusted
                // servers and the channel keep-alive values, in that order.
                if (message.Code == SdpCode.Yarkon_v2_vpn_settings_onupdate)
                {
                    ChannelConnection channelConnection = null;
                    SpinWait.SpinUntil(() => (channelConnection = sdpChannel.Connection) != null, 2000);
                    if (channelConnection == null)
                    {
                        throw new TimeoutException(
                            "Failed to update networks due to SDP Channel connection not being updated in time.");
                    }

                    var jsonData = message.ContentString;
                    configManager.HSCMjHiKU45(CMConfigurationSource.User, jsonData);
                    jsonData =
                        configManager.qaEMjJGu2Mq(
                            CMConfigurationSource.DeviceWithUserOverrides_userProfile);

                    if (string.IsNullOrEmpty(jsonData))
                    {
                        throw new Exception(
                            "[SDPv1] Failed to get user profile configuration from configuration manager");
                    }

                    Logger.Debug("...deserialize app settings");
                    var appSettings = JsonHelper.DeserializeAndVerify<AppSettings>(jsonData);


                    Logger.Debug("...update settings");

                    if (appSettings.All.TrustedWiredNetworks != null)
                        // Print the details of trusted wired networks for debugging
                    {
                        foreach (var network in appSettings.All.TrustedWiredNetworks.Value)
                        {
                            Logger.Info(network.ToString());
                        }
                    }

                    // The rest of this branch and every later block run only after this await
                    // completes, possibly on another thread.
                    await ApplyAppSettingsAsync(appSettings);

                    // Trusted servers are handed to the manager when the profile lists any or when
                    // v0N2T4ZnRD returns true, and gcXpnJTct8 runs only while the VPN is
                    // disconnected. Otherwise, only a true C2VpVtiLO8 leads to xXmpdFCLxT(false).
                    if (userProfileService.GetUserProfile().TrustedWebServers.Any() ||
                        trustedServerManager.v0N2T4ZnRD())
                    {
                        trustedServerManager.mBwpkvrpJ3(userProfileService.GetUserProfile().TrustedWebServers);
                        if (GetVpnService().CurrentConnectionState == VPNConnectionState.Disconnected)
                        {
                            trustedServerManager.gcXpnJTct8();
                        }
                    }
                    else if (trustedServerManager.C2VpVtiLO8())
                    {
                        trustedServerManager.xXmpdFCLxT(false);
                    }

                    Logger.Debug("...set keep-alive settings");
                    // Missing keep-alive values become 0; for example, a null KeepaliveProbes with
                    // a timeout of 30 passes (0, 30).
                    sdpChannel.SetKeepAliveSettings(appSettings.Win.KeepaliveProbes?.Value ?? 0,
                        appSettings.Win.KeepaliveTimeout?.Value ?? 0);
                }

                if (message.Code == SdpCode.Yarkon_v2_global_config_OnUpdate)
                {
                    HandleGlobalConfigUpdate(sdpChannel, message.ContentString);
                }

                if (message.Code == SdpCode.Yarkon_v2_swg_OnUpdate)
                {
                    HandleSwgUpdate(sdpChannel, message.ContentString);
                }

                if (message.Code == SdpCode.DPCState_onUpdate)
                {
                    // Runs without being awaited; exceptions end up in the discarded task and
                    // never reach the catch below.
                    _ = HandleDpcStateUpdate(message);
                }

                if (message.Code == SdpCode.Event_Channel_OnUpdate)
                {
                    Logger.Log(LogLevel.Info, "Got Event_Channel_OnUpdate event");
                    // The message's own ChannelConnection is used only for the Closed report;
                    // everything after it reads sdpChannel.Connection instead.
                    var channelConnection = message.GetContent<ChannelConnection>();

                    if (channelConnection.State == ChannelConnection.States.Closed)
                    {
                        sdpChannel.ReportYarkonEvent(ReportingEvent.BuildEvent("Sdp", "sdp|channel|close")
                            .WithErrorAndCallStack(channelConnection.CloseReason.ToString(),
                                channelConnection.CloseReason.ToString(), Environment.StackTrace, "Sdp error"));
                    }

                    // The channel's user id is copied to the logger details, WebApi and the user
                    // profile before the UI update uses the same state.
                    BasicLogger.LoggerDetails.UserId = sdpChannel.Connection.ChannelState.UserId;
                    WebApi.UserId = sdpChannel.Connection.ChannelState.UserId;
                    userProfileService.GetUserProfile().UserID = sdpChannel.Connection.ChannelState.UserId;
                    userProfileService.GetUserProfile().LegacyDeviceId = sdpChannel.Connection.ChannelState.DeviceId;
                    GetVpnClient().UserState = sdpChannel.Connection.UserState;
                    GetVpnClient().PlanId = sdpChannel.Connection.AccountState?.PlanId;
                    GetUiCallbackTarget()
                        ?.OnChannelUpdate(new OnChannelUpdateArgs(GetVpnClient().UserState, GetVpnClient().PlanId));
                    // The profile is saved with the names only when the connection carries a
                    // UserState.
                    if (sdpChannel.Connection.UserState != null)
                    {
                        userProfileService.GetUserProfile().UserFirstName = sdpChannel.Connection.UserState.FirstName;
                        userProfileService.GetUserProfile().UserLastName = sdpChannel.Connection.UserState.LastName;
                        userProfileService.SaveProfile(false, false);
                    }

                    // On HandshakeSuccess or Opened, a secret sent with the connection is stored
                    // in protected form in the profile. Without one, a pair is rebuilt from the
                    // profile's stored values. Either way, the same pair then goes to the
                    // connection, the VPN client and WebApi.CurrentUser.
                    if (sdpChannel.Connection.State.IsAnyOf(ChannelConnection.States.HandshakeSuccess,
                            ChannelConnection.States.Opened))
                    {
                        if (sdpChannel.Connection.SessionSecret != null)
                        {
                            userProfileService.GetUserProfile().ProtectedSessionSecretUserName =
                                StringProtection.Protect(sdpChannel.Connection.SessionSecret.AccessKey);
                            userProfileService.GetUserProfile().ProtectedSessionSecretPassword =
                                StringProtection.Protect(sdpChannel.Connection.SessionSecret.SecretKey);
                            userProfileService.SaveProfile(false, false);
                        }

                        var sessionSecretPair = sdpChannel.Connection.SessionSecret ?? new SessionSecretPair
                        {
                            AccessKey = userProfileService.GetUserProfile().SessionSecretUserName,
                            SecretKey = userProfileService.GetUserProfile().SessionSecretPassword
                        };
                        // The chained assignment writes one pair object to the channel connection
                        // and to the VPN client.
                        GetVpnClient().SessionSecret = sdpChannel.Connection.SessionSecret = sessionSecretPair;

                        WebApi.CurrentUser = new SmbWebApiUser
                        {
                            VpnUsername = sessionSecretPair.AccessKey,
                            VpnPassword = sessionSecretPair.SecretKey,
                        };

                        Logger.Debug(
                            $"Connection = 0x{sdpChannel.Connection.GetHashCode():X8}, hasSessionSecret={!string.IsNullOrEmpty(sdpChannel.Connection.SessionSecret?.AccessKey)}, " +
                            $"lastDefaultGw={routesManager.SUsMjE5rClV()}");
                        // IPAddress.Parse throws FormatException when HostAddress is not a literal
                        // IP; the catch below then logs it, and SetSdpControllerAddress is not
                        // reached.
                        var ipAddress = IPAddress.Parse(sdpChannel.Session.HostAddress);
                        serviceConfigSvc.SetSdpControllerAddress(sdpChannel.Session.HostAddress);
                    }

                    // For a closed connection, the routes manager is reset first and the host
                    // route result then decides whether the outcome is logged at Info or Warn.
                    if (sdpChannel.Connection.State == ChannelConnection.States.Closed)
                    {
                        routesManager.M62MjpfO6M2();
                        var success = routesManager.pWNMAYCG1tR(sdpChannel.Session.HostAddress);
                        var logLevel = success ? LogLevel.Info : LogLevel.Warn;
                        Logger.Log(logLevel,
                            "SDP Channel RouteDelete " + (success ? "succeeded" : "failed"));
                    }
                }

                // Rebuilds the VPN networks. When the connection has no session secret, the
                // credentials come from WebApi.CurrentUser. If that is also null, reading
                // VpnUsername throws NullReferenceException, which the catch below logs, and no
                // networks are updated.
                if (message.Code == SdpCode.Yarkon_v2_tunnel_vpn_OnUpdateUserVpnNetworks)
                {
                    ChannelConnection channelConnection = null;
                    SpinWait.SpinUntil(() => (channelConnection = sdpChannel.Connection) != null, 2000);
                    if (channelConnection == null)
                    {
                        throw new TimeoutException(
                            "Failed to update networks due to SDP Channel connection not being updated in time.");
                    }

                    var vpnConfig = WebApi.CurrentUser;
                    Logger.Trace($"hasUsername={!string.IsNullOrEmpty(vpnConfig?.VpnUsername)}, " +
                                 $"hasPassword={!string.IsNullOrEmpty(vpnConfig?.VpnPassword)}, " +
                                 $"connection={channelConnection}");
                    var userId = channelConnection.ChannelState.UserId;
                    var channelConnectionSessionSecret = channelConnection.SessionSecret ??
                                                         new SessionSecretPair
                                                         {
                                                             AccessKey = vpnConfig.VpnUsername,
                                                             SecretKey = vpnConfig.VpnPassword,
                                                         };
                    var vpnConfigs = message.GetContent<SmbVpnConfigs>();
                    // Split tunneling is forced on in the configs before they are wrapped, so
                    // VpnNetworks always receives the overridden attributes.
                    EnableSplitTunnelingOverrides(vpnConfigs);
                    var vpnNetworks =
                        new VpnNetworks(vpnConfigs, channelConnectionSessionSecret, userId);
                    GetVpnService().UpdateVpnNetworks(vpnNetworks);
                }

                // Caches the new state for UI replay, reconnects the VPN when the connection
                // dropped because its socket closed, and reports the state to the UI.
                if (message.Code == SdpCode.Yarkon_v2_service_connection_OnUpdate)
                {
                    serviceConnectionState = ServiceConnectionState.GetFromJson(message.ContentString);
                    // Read before Reconnect is called, so the UI receives the VPN state from
                    // before the reconnect.
                    var isConnected = GetVpnService().CurrentConnectionState == VPNConnectionState.Connected;
                    if (serviceConnectionState.State == ServiceConnectionState.Codes.Disconnected &&
                        serviceConnectionState.CloseReason == ServiceConnectionState.CloseReasons.WtSockClosed)
                    {
                        GetVpnService().Reconnect("Event_ServiceConnection_OnUpdate - socket closed");
                    }

                    // Only a WireGuardServiceConnectionState that has a connection supplies an
                    // address; any other state sets ClientAddress to null.
                    BasicLogger.LoggerDetails.ClientAddress =
                        (serviceConnectionState as WireGuardServiceConnectionState)?.Connection?.ClientAddress;
                    GetUiCallbackTarget()?.OnSdpServiceConnectionUpdate(
                        new OnSdpServiceConnectionUpdateArgs(serviceConnectionState, isConnected));
                    oUE4FM2Hvw();
                }

                if (message.Code == SdpCode.Event_ServiceConnection_OnError)
                {
                    var lastError = message.GetContent<ServiceConnectionError>();
                    // Only this exact message text raises the UI error callback, while every
                    // service-connection error is reported below.
                    if (lastError.Message == "ERR_NETWORK_NO_PERMISSION")
                    {
                        GetUiCallbackTarget()?.OnSdpServiceConnectionError();
                    }

                    sdpChannel.ReportYarkonEvent(
                        ReportingEvent.BuildEvent("Sdp", "sdp|service_connection_error")
                            .WithErrorAndCallStack(lastError.Message, lastError.Message, Environment.StackTrace,
                                "Sdp error"));
                }

                if (message.Code == SdpCode.Event_Channel_OnError)
                {
                    var error = message.GetContent<ChannelError>();
                    sdpChannel.ReportYarkonEvent(ReportingEvent.BuildEvent("Sdp", "sdp|channel|error")
                        .WithErrorAndCallStack(error.Message, error.Message, Environment.StackTrace, "Sdp error"));
                }

                if (message.Code == SdpCode.Event_Channel_OnSessionTimeout)
                {
                    sdpChannel.ReportYarkonEvent(ReportingEvent.BuildEvent("Sdp", "sdp|session|timeout|")
                        .WithErrorAndCallStack("OnSessionTimeout", "OnSessionTimeout", Environment.StackTrace,
                            "Sdp error"));
                }

                // Log collection is deduplicated by RequestId. The id is recorded before
                // collection is awaited, so a collection that fails is not repeated for the same
                // id.
                if (message.Code == SdpCode.ReportLogsSDPRequest)
                {
                    var logsRequest = JsonHelper.DeserializeAndVerify<CollectLogsRequest>(message.ContentString);
                    Logger.Info($"Calling to log collection from sdp message handler. message code: {message.Code}");

                    if (!handledLogRequestIds.Contains(logsRequest.RequestId))
                    {
                        handledLogRequestIds.Add(logsRequest.RequestId);
                        await logCollector.CollectLogs(new CollectLogsArgs
                        {
                            LogsRequest = logsRequest,
                            LogsMode = LogsCollectionMode.Default
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Handling errors are logged here, and execution falls through to the sign-out
                // check.
                Logger.Error(ex, $"Fail to parse SDP message : {message.Code}, ");
            }

            // Runs even when the handling above threw; a faulted Logout task is only logged by the
            // OnlyOnFaulted continuation.
            if (SdpSignoutConditions.CausesSignOut(message, out SdpSignoutConditionNotification notification))
            {
                loginSvc.Logout(notification).ContinueWith(tw => { Logger.Error(tw.Exception); },
                    TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        /// <summary>
        /// Applies a DPC state message. Sign-ins that need no security check and a disabled DPC
        /// state both end with NotRequired sent to the UI. Otherwise the finish handler is
        /// registered and tokens are refreshed, then a background chain waits for any running check
        /// and starts a new one if needed. The method returns without awaiting that chain.
        /// </summary>
        public async Task HandleDpcStateUpdate(Message message)
        {
            // This test runs before the message is parsed, so for such sign-ins the DPC content is
            // ignored entirely.
            if (await loginSvc.IsSecurityCheckNotNeededForSpecificSignIn())
            {
                GetUiCallbackTarget()?.OnSecurityCheckStatusChanged(SecurityCheckStatus.NotRequired);
                Logger.Debug("DPC check not required for Login With Implicit Token");
                return;
            }

            Logger.Debug("DPC SdpCode.DPCState_onUpdate Event");
            var dpcState = JsonHelper.DeserializeAndVerify<DPCState>(message.ContentString);
            // Set from the message before branching, so a disabled state also records that checks
            // are not required.
            GetVpnClient().RequireSecurityChecks = dpcState.Enabled;
            if (!dpcState.Enabled)
            {
                Logger.Debug("DPC check not required. Set DpcCheckPerformedForUser");
                GetSecurityChecker().rSsxxg5i51(SecurityCheckStatus.NotStarted);
                // Clearing to null means OnUiCallbacksAttached no longer replays an earlier
                // success.
                GetVpnClient().DpcCheckSucceeded = null;
                GetSecurityChecker().HvaxcC91HB();
                GetSecurityChecker().uFoxXWIIKV();
                GetUiCallbackTarget()?.OnSecurityCheckStatusChanged(SecurityCheckStatus.NotRequired);
                return;
            }

            // The same OnSecurityChecksFinished handler is passed to these two checker calls, in
            // this order, before any check is started below.
            GetSecurityChecker().K5kx8FBvXE(OnSecurityChecksFinished);
            GetSecurityChecker().TdAxRpyDvC(OnSecurityChecksFinished);
            try
            {
                // If the token refresh throws, zrPxfMLfs0 is called and the method returns without
                // starting the wait-and-run chain.
                GetVpnClient().CheckAndRefreshTokensIfExpired();
            }
            catch (Exception e)
            {
                Logger.Debug(e, "DPC failed to refresh token");
                GetSecurityChecker().zrPxfMLfs0();
                return;
            }

            // RunSecurityChecksIfNeeded receives the wait task whether it completed, faulted or
            // was canceled. The last continuation runs only on a fault and reads Exception, which
            // marks it as observed.
            Task.Run(WaitForRunningDpcChecksAsync).ContinueWith(RunSecurityChecksIfNeeded).ContinueWith(t => t.Exception != null,
                TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Records the result, notifies the UI and, on failure, logs the user out unless preLogin
        /// state says to keep the connection. The notification text includes the failure cause
        /// returned by H6Vxn28XlT.
        /// </summary>
        private void OnSecurityChecksFinished(object sender, bool succeeded)
        {
            LogoutNotification logoutNotification = succeeded
                ? (LogoutNotification)null
                : new LogoutNotification()
                {
                    Title = "DevicePostureCheckFailed",
                    Message =
                        $"Failure cause:{Environment.NewLine}{Environment.NewLine}{GetSecurityChecker().H6Vxn28XlT()}"
                };
            GetVpnClient().DpcCheckSucceeded = succeeded;
            Logger.Debug("DPC check completed. Set DpcCheckPerformedForUser");
            GetSecurityChecker().HvaxcC91HB();
            GetUiCallbackTarget()
                ?.OnSecurityCheckCompleted(new OnSecurityCheckCompletedArgs(succeeded, logoutNotification));
            if (!succeeded)
            {
                // A null preLoginState counts as false, so a failure then leads to logout.
                if (preLoginState?.vMJMNc2vZyN() ?? false)
                {
                    Logger.Warn(
                        "[PreLogin] DPC check failed during Session0 - result cached, VPN remains connected. Will disconnect when UI connects if DPC still failed.");
                }
                else
                {
                    Logger.Error("DPC check failed - logging out user");
                    loginSvc.Logout(logoutNotification);
                }
            }
        }

        /// <summary>
        /// userProfileService is passed as both arguments, since applySettings refers to the same
        /// object. When appSettingsSync is null, the conditional call yields null and awaiting it
        /// throws NullReferenceException, which the message handler's catch logs.
        /// </summary>
        private async Task ApplyAppSettingsAsync(AppSettings settings)
        {
            var applySettings = userProfileService;
            userProfileService.ApplyAppSettings(settings);
            await (appSettingsSync?.vXHMEFoe54p(applySettings, userProfileService));
        }

        /// <summary>
        /// Reopening clears the cached service-connection state, in the same way as creating a TLS
        /// session does.
        /// </summary>
        private void OnSdpChannelReopened((DateTime when, Exception reason) tlsSessionDeathEvent)
        {
            Logger.Trace("OnSdpChannelReopened");
            serviceConnectionState = null;
        }

        /// <summary>
        /// Mutates each SmbVpnConfig in place when its split tunnel is not explicitly enabled. It
        /// creates any missing Attributes, SplitTunnel or TunnelingAttributes, replaces null arrays
        /// with empty ones, and switches on split tunneling in exclusion mode. For example, a
        /// config with null Attributes ends up enabled with all five arrays empty. Configs already
        /// enabled, and items that are not SmbVpnConfig, are left untouched.
        /// </summary>
        internal void EnableSplitTunnelingOverrides(SmbVpnConfigs vpnConfigs)
        {
            foreach (var item in vpnConfigs.AllConfigs())
            {
                if (item is SmbVpnConfig smbVpnConfig)
                {
                    // The != true test covers a null at any level of the chain as well as an
                    // explicit false.
                    if (smbVpnConfig.Attributes?.SplitTunnel?.Enabled != true)
                    {
                        Logger.Debug(
                            "split tunneling is not enabled- start enable override");
                        if (smbVpnConfig.Attributes == null)
                        {
                            Logger.Warn("Attributes entry missing on config '" +
                                smbVpnConfig.Id + "', creating default SplitTunneling definition.");
                            smbVpnConfig.Attributes =
                                new SmbNetworkAttributes();
                        }

                        var splitTunneling =
                            smbVpnConfig.Attributes.SplitTunnel;
                        if (splitTunneling == null)
                        {
                            Logger.Warn("Split tunneling entry missing on config '" +
                                smbVpnConfig.Id +
                                "', creating default entry.");
                            splitTunneling = new SplitTunneling();
                            smbVpnConfig.Attributes.SplitTunnel =
                                splitTunneling;
                        }

                        var splitTunnelingAttributes =
                            splitTunneling.TunnelingAttributes;
                        if (splitTunnelingAttributes == null)
                        {
                            Logger.Warn("Split tunneling attributes missing on config '" +
                                smbVpnConfig.Id + "', creating defaults.");
                            // The chained assignment stores the new object on the split tunnel and
                            // in the local used below.
                            splitTunneling.TunnelingAttributes =
                                splitTunnelingAttributes =
                                    new SplitTunnelingAttributes();
                        }

                        if (splitTunnelingAttributes.CIDR == null)
                        {
                            splitTunnelingAttributes.CIDR = Array.Empty<string>();
                        }

                        if (splitTunnelingAttributes.cidrSharedObjects == null)
                        {
                            splitTunnelingAttributes.cidrSharedObjects =
                                Array.Empty<string>();
                        }

                        if (splitTunnelingAttributes.fqdnSharedObjects == null)
                        {
                            splitTunnelingAttributes.fqdnSharedObjects =
                                Array.Empty<string>();
                        }

                        if (splitTunnelingAttributes.updatableObjectIds == null)
                        {
                            splitTunnelingAttributes.updatableObjectIds =
                                Array.Empty<string>();
                        }

                        if (splitTunnelingAttributes.Exceptions == null)
                        {
                            splitTunnelingAttributes.Exceptions =
                                Array.Empty<SplitTunnelingException>();
                        }

                        // Exclusion mode is set to true here regardless of its previous value.
                        splitTunneling.Enabled = true;
                        splitTunnelingAttributes.exclusionMode = true;
                    }
                }
            }
        }

        /// <summary>
        /// Only the state value is forwarded; the timestamp is dropped.
        /// </summary>
        private void OnConnectivityChanged(Timestamped<ConnectivityState> state)
        {
            GetUiCallbackTarget()?.OnNetworkConnectivityChanged(state.Value);
        }

        /// <summary>
        /// Waits only while a check is still running. Any earlier waiter is canceled first, so only
        /// the latest DPC update waits for completion. The new token source is stored before the
        /// await, and if the status is anything else the method returns at once.
        /// </summary>
        private async Task WaitForRunningDpcChecksAsync()
        {
            if (GetSecurityChecker().Ig7x1ao1rd() == SecurityCheckStatus.StartedAndDidNotCompleteYet)
            {
                if (dpcWaitCancellation != null)
                {
                    Logger.Debug($"DPC initiate cancel of previous awaiter");
                    dpcWaitCancellation.Cancel();
                }

                dpcWaitCancellation = new CancellationTokenSource();
                Logger.Debug($"DPC Wait until running DPC task completed");
                await GetSecurityChecker().QToxmddl6D(dpcWaitCancellation.Token);
            }
        }

        /// <summary>
        /// A faulted wait only logs and starts nothing. A wait that ends in the Canceled state has
        /// a null Exception and so takes the else branch.
        /// </summary>
        private void RunSecurityChecksIfNeeded(Task waitTask)
        {
            if (waitTask.Exception != null)
            {
                Logger.Debug("DPC cancelled: " + waitTask.Exception.Message);
            }
            else
            {
                // Checks start only when the status is neither Succeeded nor Failed; for example,
                // NotStarted leads to kPPx22DGBe with the VPN client's session, tenant and device
                // ids.
                if (!(GetSecurityChecker().Ig7x1ao1rd() == SecurityCheckStatus.Succeeded ||
                      GetSecurityChecker().Ig7x1ao1rd() == SecurityCheckStatus.Failed))
                {
                    Logger.Debug("DPC Run security checks");
                    GetSecurityChecker().kPPx22DGBe(GetVpnClient().SdpSession, GetVpnClient().TenantId,
                        GetVpnClient().DeviceId);
                }
            }
        }
    }
}
