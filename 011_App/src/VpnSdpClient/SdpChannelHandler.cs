/*
 * Reacts to messages and state changes from an SDP channel and pushes the results into settings,
 * session, VPN, routing, posture-check and UI callback objects. The constructor subscribes
 * handlers to the channel's events and to connectivity changes. OnSdpChannelMessageReceived
 * dispatches each message by its code, then checks whether the message forces a sign-out. Several
 * handlers first wait up to two seconds for the channel's Connection to appear before reading it.
 * The last service connection state is cached so it can be replayed to the UI when the callback
 * source changes. The SDPV2 symbol defined here keeps the calls to the Conditional("SDPV2")
 * methods compiled in.
 */
#define SDPV2

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Extensions;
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
using RoutingContracts;
using SessionServices;
using ValueSources;

namespace VpnSdpClient
{
    public partial class SdpChannelHandler
    {
        /// <summary>
        /// Handles message received from SDP channel
        /// </summary>
        /// <param name="s"></param>
        /// <param name="m"></param>
        private async void OnSdpChannelMessageReceived(object s, Message m)
        {
            // The sender is cast without a check, so this handler only works when subscribed to an
            // SdpChannel; any other sender throws before the try block and is not logged here.
            var sdpChnl = (SdpChannel)s;
            Logger.Trace($"SdpMESSAGE ({m.Code})");

            // The code checks below are separate ifs rather than else-ifs, but each compares the
            // same m.Code, so at most one branch runs. Any exception in a branch, including the
            // TimeoutException from the connection waits, is logged by the catch below and stops
            // the rest of that branch.
            try
            {
                // Messages flagged by QuickRestartFix return here and skip the sign-out check at
                // the end of this method as well.
                if (QuickRestartFix.ShouldSkipMessage(m, sdpChnl.Connection == null ? null : sdpChnl.Connection))
                {
                    Logger.Trace(
                        $"Skipping OnSdpChannelOnMessageReceived({m.Code}) due to QuickServiceRestartLoginFix");
                    return;
                }
                
                if (m.Code == SdpCode.Event_Settings_OnUpdate)
                {             
                    ChannelConnection channelConnection = null;
                    // SpinUntil polls for up to 2000 ms, and the lambda copies Connection into the
                    // local on each poll. If it is still null at the deadline, the
                    // TimeoutException below abandons the settings update.
                    var confirmed = SpinWait.SpinUntil(() => (channelConnection = sdpChnl.Connection) != null, 2000);
                   
                    if (!confirmed)
                        throw new TimeoutException(
                            "Failed to update networks due to SDP Channel connection not being updated in time.");

                    Logger.Debug("...deserialize app settings");
                    var settings = m.ContentString.DeserializeAndVerify<AppSettings>();
       
                    Logger.Debug("...update settings");
                    if (settings.All.TrustedWiredNetworks != null)
                    {
                        foreach (var network in settings.All.TrustedWiredNetworks.Value)
                        {
                            Logger.Info(network.ToString());
                        }
                    }

                    // Settings are stored and applied before the trusted-network decision below,
                    // which reads TrustedWebServers back from the store rather than from the
                    // message.
                    await ApplyAppSettingsAsync(settings);

                    // The trusted-network service is started when any trusted web server is
                    // configured or the manager reports it is required; otherwise a running V1
                    // service is turned off.
                    if (_appSettingsStore.GetSettings().TrustedWebServers.Any() ||
                        _trustedNetworkManager.IsRequired())
                    {
                        _trustedNetworkManager.SetTrustedWebServers(
                            _appSettingsStore.GetSettings().TrustedWebServers);
                        _trustedNetworkManager.InitTransientV1();
                    }
                    else if (_trustedNetworkManager.IsV1ServiceTurnedOn())
                    {
                        _trustedNetworkManager.TurnOffV1Service(false);
                    }

                    Logger.Debug("...set keep-alive settings");
                    // A missing keepalive value is passed as 0.
                    sdpChnl.SetKeepAliveSettings(keepAliveProbes: settings.Win.KeepaliveProbes?.Value ?? 0,
                        keepAliveTimeout: settings.Win.KeepaliveTimeout?.Value ?? 0);

                }
                if (m.Code == SdpCode.Event_Config_OnUpdate)
                {
                    OnGlobalConfigUpdated(sdpChnl, m.ContentString);
                }

                if (m.Code == SdpCode.Event_SwgState_OnUpdate)
                {
                    OnSwgStateUpdated(sdpChnl, m.ContentString);
                }

                if (m.Code == SdpCode.Event_SecurityCheck_OnStart)
                {
                    // The returned task is not awaited, so the posture-check work proceeds while
                    // the remaining message codes are tested.
                    HandleDpcStateAsync(m);
                }

                if (m.Code == SdpCode.Event_Channel_OnUpdate)
                {
                    Logger.Log(LogLevel.Info, "Got Event_Channel_OnUpdate event");
                    var connection = m.GetContent<ChannelConnection>();

                    // The close report uses the state carried in this message, while the rest of
                    // this branch reads sdpChnl.Connection.
                    if (connection.State == ChannelConnection.States.Closed)
                    {
                        sdpChnl.ReportYarkonEvent(EventReporter.ReportingEvent
                            .BuildEvent("Sdp", "sdp|channel|close")
                            .WithErrorAndCallStack(connection.CloseReason.ToString(),
                                connection.CloseReason.ToString(), Environment.StackTrace, "Sdp error"));
                    }


                    // The user id is copied into the logger details, the web API client and the
                    // stored settings so that later calls and log lines carry the same identity.
                    BasicLogger.LoggerDetails.UserId = sdpChnl.Connection.ChannelState.UserId;
                    WebApi.UserId = sdpChnl.Connection.ChannelState.UserId;
                    _appSettingsStore.GetSettings().UserID = sdpChnl.Connection.ChannelState.UserId;
                    _appSettingsStore.GetSettings().LegacyDeviceId = sdpChnl.Connection.ChannelState.DeviceId;
                    this.UserContext.UserState = sdpChnl.Connection.UserState;
                    this.UserContext.PlanId = sdpChnl.Connection.AccountState?.PlanId;
                    this.UiCallbackTarget?.OnChannelUpdate(new OnChannelUpdateArgs(this.UserContext.UserState, this.UserContext.PlanId));

                    if (sdpChnl.Connection.UserState != null)
                    {
                        _appSettingsStore.GetSettings().UserFirstName = sdpChnl.Connection.UserState.FirstName;
                        _appSettingsStore.GetSettings().UserLastName = sdpChnl.Connection.UserState.LastName;
                        // Names are saved only when the connection carries a user state; a null
                        // user state leaves the stored names unchanged.
                        _appSettingsStore.SaveSettings(false, false);
                    }

                    // Credentials and the controller address are handled only while the channel is
                    // Open or Authorized.
                    if (sdpChnl.Connection.State.IsAnyOf(ChannelConnection.States.Open, ChannelConnection.States.Authorized))
                    {
                        if (sdpChnl.Connection.SessionSecret != null)
                        {
                            // A fresh secret from the server is protected with StringProtection
                            // and persisted, so it can serve as the fallback in a later update
                            // that arrives without a secret.
                            _appSettingsStore.GetSettings().ProtectedSessionSecretUserName =
                                StringProtection.Protect(sdpChnl.Connection.SessionSecret.AccessKey);

                            _appSettingsStore.GetSettings().ProtectedSessionSecretPassword =
                                StringProtection.Protect(sdpChnl.Connection.SessionSecret.SecretKey);

                            _appSettingsStore.SaveSettings(false, false);
                        }

                        // Falls back to the stored credentials when the connection has no secret.
                        // Writing the pair back onto the connection lets the
                        // Event_VpnNetworks_OnUpdate branch find it there.
                        var sessionSecret = sdpChnl.Connection.SessionSecret ?? new SessionSecretPair
                        {
                            AccessKey = _appSettingsStore.GetSettings().SessionSecretUserName,
                            SecretKey = _appSettingsStore.GetSettings().SessionSecretPassword
                        };

                        this.UserContext.SessionSecret = sdpChnl.Connection.SessionSecret = sessionSecret;
                        WebApi.CurrentUser = new SmbWebApiUser
                        {
                            VpnUsername = sessionSecret.AccessKey, VpnPassword = sessionSecret.SecretKey
                        };

                        Logger.Debug(
                            $"Connection = 0x{sdpChnl.Connection.GetHashCode():X8}, session secret={(sdpChnl.Connection.SessionSecret != null ? "set" : "none")}, lastDefaultGw={_routeManager.LastDefaultGateway()}");

                        // The parsed value is discarded; Parse throws FormatException when
                        // HostAddress is not a literal IP address, and the outer catch then skips
                        // SetSdpControllerAddress.
                        IPAddress.Parse(sdpChnl.Session.HostAddress);
 
                        this._serviceConfigSvc.SetSdpControllerAddress(sdpChnl.Session.HostAddress);
                       
                    }

                    if (sdpChnl.Connection.State == ChannelConnection.States.Closed)
                    {
                        // On close, the network state is reset and the host route to the SDP
                        // server, added in OnSdpChannelOnTlsSessionHostResolved, is removed; a
                        // failed delete is only logged as a warning.
                        this._routeManager.ResetNetworkState();

                        var success = this._routeManager.DeleteRoute(sdpChnl.Session.HostAddress);
                        var logLevel = success ? LogLevel.Info : LogLevel.Warn;
                        Logger.Log(logLevel, "SDP Channel RouteDelete " + (success ? "succeeded" : "failed"));
                    }
                }

                if (m.Code == SdpCode.Event_VpnNetworks_OnUpdate)
                {
                    ChannelConnection channelConnection = null;
                    var confirmed = SpinWait.SpinUntil(() => (channelConnection = sdpChnl.Connection) != null, 2000);

                    if (!confirmed)
                        throw new TimeoutException(
                            "Failed to update networks due to SDP Channel connection not being updated in time.");

                    var currentUserTrace = WebApi.CurrentUser;
                    Logger.Trace($"User={currentUserTrace?.VpnUsername}, connection={channelConnection}");
                    var userId = channelConnection.ChannelState.UserId;
                    // Uses the connection's secret when present, else the credentials stored in
                    // WebApi.CurrentUser by the Event_Channel_OnUpdate branch.
                    var sessionSecret = channelConnection.SessionSecret ?? new SessionSecretPair
                    {
                        AccessKey = currentUserTrace.VpnUsername, SecretKey = currentUserTrace.VpnPassword
                    };

                    var networks = new VpnNetworks(m.GetContent<SmbVpnConfigs>(), sessionSecret, userId);

                    this.Vpn.UpdateVpnNetworks(networks);
                }

                if (m.Code == SdpCode.Event_ServiceConnection_OnUpdate)
                {
                    // Cached so that OnUiDisconnect can replay the last known state; the
                    // channel-reopen and new-TLS-session handlers clear it.
                    _serviceConnectionState = ServiceConnectionState.GetFromJson(m.ContentString);
                    // Captured before any Reconnect below, so the UI is told whether the VPN was
                    // connected when this update arrived.
                    var wasConnected = this.Vpn.CurrentConnectionState == VPNConnectionState.Connected;

                    // Only a close caused by SocketClosed triggers a VPN reconnect; other close
                    // reasons just update the UI.
                    if (_serviceConnectionState.State == ServiceConnectionState.Codes.Closed &&
                        _serviceConnectionState.CloseReason == ServiceConnectionState.CloseReasons.SocketClosed)
                    {
                        this.Vpn
                            .Reconnect("Event_ServiceConnection_OnUpdate - socket closed");
                    }

                    // Only a WireGuard connection state supplies a client address; any other state
                    // type sets the logger's ClientAddress to null.
                    BasicLogger.LoggerDetails.ClientAddress = (_serviceConnectionState as WireGuardServiceConnectionState)
                        ?.Connection
                        ?.ClientAddress;

                    UiCallbackTarget
                        ?.OnSdpServiceConnectionUpdate(new OnSdpServiceConnectionUpdateArgs(
                            _serviceConnectionState, wasConnected));
                    RoutesMonitoring();
                }

                if (m.Code == SdpCode.Event_ServiceConnection_OnError)
                {
                    var connectionError = m.GetContent<ServiceConnectionError>();
                    // Only this exact error text raises the UI permission callback; every service
                    // connection error is still reported as an event below.
                    if (connectionError.Message == "ERR_NETWORK_NO_PERMISSION")
                    {
                        UiCallbackTarget?.OnSdpServiceConnectionError();
                    }

                    sdpChnl.ReportYarkonEvent(EventReporter.ReportingEvent
                        .BuildEvent("Sdp", "sdp|service_connection_error")
                        .WithErrorAndCallStack(connectionError.Message, connectionError.Message, Environment.StackTrace, "Sdp error"));
                }

                if (m.Code == SdpCode.Event_ConnectionError_OnReceive)
                {
                    var channelError = m.GetContent<ChannelError>();
                    sdpChnl.ReportYarkonEvent(EventReporter.ReportingEvent
                        .BuildEvent("Sdp", "sdp|channel|error")
                        .WithErrorAndCallStack(channelError.Message, channelError.Message, Environment.StackTrace, "Sdp error"));
                }

                if (m.Code == SdpCode.Event_ConnectionTimeout_OnReceive)
                {
                    sdpChnl.ReportYarkonEvent(EventReporter.ReportingEvent
                        .BuildEvent("Sdp", "sdp|session|timeout|")
                        .WithErrorAndCallStack("OnSessionTimeout", "OnSessionTimeout", Environment.StackTrace, "Sdp error"));
                }
                
                if (m.Code == SdpCode.Event_CollectLogs_Request)
                {
                    var collectLogsRequest = m.ContentString.DeserializeAndVerify<CollectLogsRequest>();
                    Logger.Info($"Calling to log collection from sdp message handler. message code: {m.Code}");
                    // Request ids are remembered for the life of this handler, so a repeated
                    // request id is ignored. The id is added before the await, so a duplicate
                    // arriving mid-collection is also skipped, and a failed collection is not
                    // retried for that id.
                    if (!_handledLogRequestIds.Contains(collectLogsRequest.RequestId))
                    {
                        _handledLogRequestIds.Add(collectLogsRequest.RequestId);
                        await _logCollector.CollectLogs(new CollectLogsArgs()
                        {
                            LogsRequest = collectLogsRequest,
                            LogsMode = LogsCollectionMode.Regular
                        });
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, $"Fail to parse SDP message : {m.Code}, ");
            }

            // Runs after the try block, so a message whose handling threw can still cause a
            // sign-out.
            if (SdpSignoutConditions.CausesSignOut(m, out var message))
            {
                // Logout runs unawaited; the continuation fires only on fault and logs the
                // exception.
                this._loginSvc.Logout(message)
                    .ContinueWith(
                        t => Logger.Error(t.Exception),
                        TaskContinuationOptions.OnlyOnFaulted
                    );
            }
        }

        /// <summary>
        /// Handles a device posture check state message received from SDP channel
        /// </summary>
        /// <param name="message"></param>
        public async Task HandleDpcStateAsync(Message message)
        {
            // When the current sign-in needs no security check, the UI is told the check is
            // complete and the DPC message content is not read.
            if (await this._loginSvc.IsSecurityCheckNotNeededForSpecificSignIn())
            {
                UiCallbackTarget?.OnSecurityCheckStatusChanged(SecurityCheckStatus.Completed);
                Logger.Debug("DPC check not required for Login With Implicit Token");
                return;
            }

            Logger.Debug($"DPC SdpCode.DPCState_onUpdate Event");

            var dpcStateMessage = message.ContentString.DeserializeAndVerify<DPCState>();

            // The Enabled flag from the message is recorded on the session before branching, so a
            // disabled check also clears the requirement.
            UserContext.RequireSecurityChecks = dpcStateMessage.Enabled;

            // A disabled check resets status and results, clears the previous outcome to null and
            // marks the user as checked, so nothing waits on a check that will not run.
            if (!dpcStateMessage.Enabled)
            {
                Logger.Debug("DPC check not required. Set DpcCheckPerformedForUser");
                this.PostureCheck.SetStatus(SecurityCheckStatus.NotPerformed);
                this.PostureCheck.ClearResults();
                UserContext.DpcCheckSucceeded = null;
                PostureCheck.MarkCheckPerformedForUser();
                this.UiCallbackTarget?.OnSecurityCheckStatusChanged(SecurityCheckStatus.Completed);
                return;
            }

            // Removing before adding keeps the handler attached once, even when several DPC
            // messages arrive; without it each message would add another OnSecurityCheckCompleted
            // call.
            PostureCheck.RemoveCheckCompletedHandler(OnSecurityCheckCompleted);
            PostureCheck.AddCheckCompletedHandler(OnSecurityCheckCompleted);

            try
            {
                // If tokens cannot be refreshed, the check is aborted and no security check is
                // started.
                this.UserContext.CheckAndRefreshTokensIfExpired();
            }
            catch (Exception e)
            {
                Logger.Debug(e, "DPC failed to refresh token");
                this.PostureCheck.AbortCheck();
                return;
            }

            // Fire-and-forget chain: wait for any running check, then decide whether to run a new
            // one. The last continuation runs only if the previous one faulted, and reading
            // Exception there marks the fault as observed.
            Task.Run(WaitForRunningSecurityCheckAsync)
                .ContinueWith(
                    OnSecurityCheckWaitCompleted)
                .ContinueWith(
                    t => t.Exception != null,
                    TaskContinuationOptions.OnlyOnFaulted
                );
        }

        /// <summary>
        /// Called with the check outcome b. A failure builds a logout notification that includes
        /// the posture check's failure description and signs the user out after the UI is told.
        /// </summary>
        private void OnSecurityCheckCompleted(object s, bool b)
        {
            var logoutNotification = b ? null : new LogoutNotification
            {
                Title = "Device posture check failed",
                Message = "Failure cause:" + Environment.NewLine + Environment.NewLine + this.PostureCheck.FailureDescription()
            };

            UserContext.DpcCheckSucceeded = b;

            Logger.Debug("DPC check completed. Set DpcCheckPerformedForUser");

            this.PostureCheck.MarkCheckPerformedForUser();
            this.UiCallbackTarget?.OnSecurityCheckCompleted(new OnSecurityCheckCompletedArgs(b, logoutNotification));
            if (!b)
            {
                _loginSvc.Logout(logoutNotification);
            }
        }

        /// <summary>
        /// Waits in the background until a running DPC task has completed
        /// </summary>
        private async Task WaitForRunningSecurityCheckAsync()
        {
            // Waits only when a check is already running; otherwise the task completes at once and
            // OnSecurityCheckWaitCompleted decides right away.
            if (PostureCheck.GetStatus() == SecurityCheckStatus.Running)
            {
                // Cancelling the previous awaiter's token leaves only the latest DPC message
                // waiting on the running check.
                if (_dpcWaitCancellation != null)
                {
                    Logger.Debug("DPC initiate cancel of previous awaiter");
                    _dpcWaitCancellation.Cancel();
                }
                _dpcWaitCancellation = new CancellationTokenSource();
                Logger.Debug("DPC Wait until running DPC task completed");
                await this.PostureCheck.WaitForCompletionAsync(_dpcWaitCancellation.Token);
            }
        }

        /// <summary>
        /// Handles completion of background DPC task
        /// </summary>
        /// <param name="t"></param>
        private void OnSecurityCheckWaitCompleted(Task t)
        {
            // A faulted wait is only logged and no check is started. Otherwise checks run unless
            // the last status is Succeeded, so a passed check is not repeated.
            if (t.Exception != null)
            {
                Logger.Debug("DPC cancelled: " + t.Exception.Message);
            }
            else
            {
                if (this.PostureCheck.GetStatus() != SecurityCheckStatus.Succeeded)
                {
                    Logger.Debug("DPC Run security checks");
                    this.PostureCheck.RunSecurityChecks(UserContext.SdpSession, UserContext.TenantId, UserContext.DeviceId);
                }
            }
        }

        /// <summary>
        /// Updates app settings and applies them
        /// </summary>
        /// <param name="settings"></param>
        private async Task ApplyAppSettingsAsync(AppSettings settings)
        {
            // The same store object is passed both as the consumers and as the settings source to
            // ApplySettingsAsync.
            var consumers = this._appSettingsStore;
            this._appSettingsStore.UpdateSettings(settings);

            await _settingsUpdater?.ApplySettingsAsync(consumers, this._appSettingsStore);
        }

        /// <summary>
        /// Throws TimeoutException if the channel connection does not appear within 2000 ms; the
        /// caller's catch logs it and the config is not applied.
        /// </summary>
        private void OnGlobalConfigUpdated(SdpChannel sdpChnl, string jsonString)
        {
            ChannelConnection channelConnection = null;
            var confirmed = SpinWait.SpinUntil(() => (channelConnection = sdpChnl.Connection) != null, 2000);

            if (!confirmed)
                throw new TimeoutException(
                    "Failed to update networks due to SDP Channel connection not being updated in time.");

            Logger.Info("GlobalConfig processed by SDPv1");
            // The same JSON is parsed twice: once as SdpAppConfig for the web API client and the
            // UI, once as GlobalConfig saved under the current user's SID.
            var sdpConfig = jsonString.DeserializeAndVerify<SdpAppConfig>();
            WebApi.AppConfig = sdpConfig;
            var globalConfig = jsonString.DeserializeAndVerify<GlobalConfig>();
            _globalConfigManager.SaveConfig(UserContext.UserSid, globalConfig);
            UserContext.SetDefaultRotationInterval();

            // Blank resolver entries are dropped; for example, a set primary and a whitespace
            // secondary give a one-element array, and two blanks give an empty array.
            _serviceConfigSvc.SetRuntimeSettings(new ServiceRuntimeSettings
            {
                NetworkDomainNameResolvers = new string[]
                    {
                            WebApi.AppConfig.PrimaryNetworkIpResolver,
                            WebApi.AppConfig.SecondaryNetworkIpResolver
                          }.Where(str => !String.IsNullOrWhiteSpace(str)).ToArray(),
                OpenVpnConfigTemplate = WebApi.AppConfig.OpenVpnConfigTemplate
            });

            // A non-empty troubleshooting override replaces LatestVersion on the config just
            // stored in WebApi.AppConfig, before the UI receives it.
            if (!string.IsNullOrEmpty(Troubleshooting.OverrideLatestVersion()))
            {
                ((SdpAppConfig)WebApi.AppConfig).LatestVersion = Troubleshooting.OverrideLatestVersion();
            }
            UiCallbackTarget?.OnAppConfigReceived(sdpConfig);
        }

        /// <summary>
        /// The tuple argument is ignored; a reopened channel only clears the cached service
        /// connection state so the UI is not replayed a state from the earlier session.
        /// </summary>
        private void OnSdpChannelReopened(
          (DateTime sessionExpirationDate, Exception sessionDeathException) tlsSessionDeathEvent)
        {
            Logger.Trace("OnSdpChannelReopened");
            _serviceConnectionState = null;
        }

        private void OnSwgStateUpdated(SdpChannel sdpChnl, string jsonString)
        {
            Logger.Debug($"SWG SWG_OnUpdate ({jsonString})");

            try
            {
                // When SDPv2 handles SWG policy, this SDPv1 path does nothing.
                if (_swgPolicyManager.IsHandledBySdpV2()) return;

                var swgPolicyMessage = JsonConvert.DeserializeObject<SWGState>(jsonString);
                Logger.Info("SwgPolicy processed by SDPv1");
                ChannelConnection channelConnection = null;
                var confirmed = SpinWait.SpinUntil(() => (channelConnection = sdpChnl.Connection) != null, 2000);

                if (!confirmed)
                    throw new TimeoutException(
                        "Failed to update SWG policy due to SDP Channel connection not being updated in time.");

                // The lock keeps the session flag, the UI notice and the policy manager update
                // together, so concurrent SWG messages cannot interleave them.
                lock (_swgLock)
                {
                    UserContext.IsSwgEnabled = swgPolicyMessage.Enabled;
                    UiCallbackTarget
                        ?.OnSwgEnabledChanged(new SwgStateAndError
                        {
                            Enabled = swgPolicyMessage.Enabled,
                            IsError = false
                        });
                    _swgPolicyManager?.UpdateSwgState(swgPolicyMessage.Enabled, channelConnection.ChannelState.UserId,
                       _appSettingsStore.GetSettings()?.TenantId, UserContext.InstallationId, null);
                }
            }

            catch (Exception e)
            {
                Logger.Error(e, $"Error updating swg");
            }
        }

        /// <summary>
        /// Reads the channel's current State rather than the transition tuple; any state other than
        /// Open is reported to the UI as recovery in progress.
        /// </summary>
        private void OnSdpChannelOnStateChanged(object s,
            (SdpChannelState lastState, SdpChannelState newState) e)
        {
            if (Channel.State == SdpChannelState.Open)
            {
                UiCallbackTarget
                    ?.OnSdpChannelRecoveryEnded();
            }
            else
            {
                UiCallbackTarget
                    ?.OnSdpChannelRecoveryBegan();
            }
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly IServiceConfigSvc _serviceConfigSvc;
        private readonly AppSettingsStore _appSettingsStore;
        private readonly ConnectivityService _connectivityService;
        private readonly ILoginSvc _loginSvc;
        private readonly SwgPolicyManager _swgPolicyManager;
        private readonly DorlaTor.Core.SwgAlwaysOn.GlobalConfigManager _globalConfigManager;
        private readonly IRouteManager _routeManager;
        private readonly EventReporter2 _eventReporter;
        private readonly object _stateLock = new object();
        /// <summary>
        /// Filled only by SetSdpCodeList with the codes that ConvertToSdpId recognises, and exposed
        /// read-only through SdpCodes.
        /// </summary>
        private readonly List<SdpCode> _sdpCodes = new List<SdpCode> { };
        /// <summary>
        /// Token of the most recent DPC awaiter; replaced each time
        /// WaitForRunningSecurityCheckAsync has to wait.
        /// </summary>
        private CancellationTokenSource _dpcWaitCancellation;
        private SettingsUpdater _settingsUpdater;
        private IPAddress _lastGatewayAddress;
        private IPAddress _lastLocalAddress;
        private int _lastInterfaceIndex = -1;
        private string _lastNetworkId;

        private readonly List<IDisposable> _subscriptions =
            new List<IDisposable>();

        private readonly UserSessionStore _userSessionStore;
        private readonly TrustedNetworkManager _trustedNetworkManager;
        private readonly IValueSource<DorlaTor.Core.Ipc.Client.ISvcToUiCallbacks> _uiCallbacksSource;
        private readonly ISdpChannel<SdpChannelState> _sdpChannel;
        private readonly SdpEventSource _sdpEventSource;
        private readonly SessionManager _sessionManager;
        private readonly PostureCheckState _postureCheckState;
        private readonly VpnController _vpnController;
        /// <summary>
        /// Last service connection state from the channel, or null after a reopen or a new TLS
        /// session.
        /// </summary>
        private ServiceConnectionState _serviceConnectionState;
        private readonly object _swgLock = new object();
        private readonly LogCollector _logCollector;
        private bool _isStarted = false;
        /// <summary>
        /// Log request ids already handled; only ever grows.
        /// </summary>
        private readonly List<string> _handledLogRequestIds = new List<string> { };

        private IValueSource<ISvcToUiCallbacks>
            UiCallbacksSource =>
                this._uiCallbacksSource;

        public IReadOnlyList<SdpCode>
            SdpCodes =>
                this._sdpCodes.AsReadOnly();

        /// <summary>
        /// Null when there is no source or no current UI; every call through it uses ?. so updates
        /// are dropped while no UI is attached.
        /// </summary>
        public ISvcToUiCallbacks
            UiCallbackTarget =>
                this.UiCallbacksSource?.Value;

        private ISdpChannel<SdpChannelState> Channel
            => this._sdpChannel;

        private SessionManager UserContext =>
            this._sessionManager;

        private PostureCheckState PostureCheck =>
            this._postureCheckState;

        private VpnController Vpn =>
            this._vpnController;

        public SdpChannelHandler(
            IValueSource<ISvcToUiCallbacks>
                uiCallbacksSource,
            ISdpChannel<SdpChannelState> sdpChannel,
            SdpEventSource sdpEventSource,
            IServiceConfigSvc serviceConfigSvc,
            SessionManager sessionManager,
            PostureCheckState postureCheckState,
            VpnController vpnController,
            AppSettingsStore appSettingsStore,
            ILoginSvc loginSvc,
            ConnectivityService connectivityService,
            SwgPolicyManager swgPolicyManager,
            TrustedNetworkManager trustedNetworkManager,
            LogCollector logCollector,
            DorlaTor.Core.SwgAlwaysOn.GlobalConfigManager globalConfigManager,
            IRouteManager routeManager,
            EventReporter2 eventReporter,
            UserSessionStore userSessionStore,
            SettingsUpdater settingsUpdater)
        {
            _uiCallbacksSource = uiCallbacksSource;
            _sdpChannel = sdpChannel;
            _sdpEventSource = sdpEventSource;
            _sessionManager = sessionManager;
            _postureCheckState = postureCheckState;
            _vpnController = vpnController;
            _appSettingsStore = appSettingsStore;
            _serviceConfigSvc = serviceConfigSvc;
            _loginSvc = loginSvc;
            _connectivityService = connectivityService;
            _swgPolicyManager = swgPolicyManager;
            _eventReporter = eventReporter;
            _logCollector = logCollector;
            _userSessionStore = userSessionStore;
            _settingsUpdater = settingsUpdater;


            // OnUiDisconnect runs whenever the UI callback source's value changes and replays the
            // current state to the new target.
            this.UiCallbacksSource.AddValueChanged(OnUiDisconnect);
            sdpChannel.MessageReceived += OnSdpChannelMessageReceived;
            sdpChannel.Transitioned += OnSdpChannelOnStateChanged;
            sdpChannel.Reopened += OnSdpChannelReopened;
            sdpChannel.ExceptionOnOpening += OnSdpChannelExceptionOnOpening;
            sdpChannel.OnCreateTlsSession += OnSdpChannelOnCreateTlsSession;
            sdpChannel.OnTlsSessionHostResolved += OnSdpChannelOnTlsSessionHostResolved;
            // The connectivity subscription is kept in _subscriptions, replacing the list built by
            // the field initializer.
            var connectivityStateHandle = _connectivityService.ConnectivityStates().Subscribe(OnNetworkConnectivityChanged);
            _subscriptions = new List<IDisposable>() { connectivityStateHandle };

            _trustedNetworkManager = trustedNetworkManager;
            _globalConfigManager = globalConfigManager;
            _routeManager = routeManager;

            // This call exists only because SDPV2 is defined at the top of the file; without it
            // IsStarted would stay false.
            ChangeToSdpV2();
        }

        /// <summary>
        /// Runs with the resolved SDP host address. Any existing route to it is deleted first and a
        /// fresh one is added at the end, after the default network has been checked.
        /// </summary>
        private void OnSdpChannelOnTlsSessionHostResolved(string obj)
        {
            _serviceConfigSvc.SetHostAddress(obj);
            _routeManager.DeleteRoute(obj);
            // The first call initializes the default network; later calls reconnect the VPN and
            // re-read the network only when the route manager reports a change.
            if (!_routeManager.IsInitialized())
            {
                Logger.Info($"SDP_CHNL: First iteration of routes manager, retrieving settings...");
                try
                {
                    _routeManager.InitializeDefaultNetwork();
                }
                catch (Exception e)
                {
                    Logger.Warn(e, $"SDP_CHNL: Failed to initialize default network information details");
                }
            }
            else if (!_routeManager.HasNetworkChanged())
            {
                Logger.Info($"Network {_routeManager.CurrentNetworkName()} routes weren't updated");
            }
            else
            {
                Logger.Info(
                    $"Network {_routeManager.CurrentNetworkName()} is missing. Will reconnect VPN if needed");

                Vpn.Reconnect("physical network has changed");
                _routeManager.InitializeDefaultNetwork();
            }

            try
            {
                // A failed route creation is logged as a warning and not thrown, so channel setup
                // continues without the host route.
                var routeCreated = _routeManager.AddRoute(obj, false);
                Logger.Info($"SDP route to {obj} added: {routeCreated}");
            }
            catch (Exception e)
            {
                Logger.Warn(e, $"SDP_CHNL: Failed to create IP route to SDP server at: {obj}");
            }
        }

        /// <summary>
        /// A new TLS session drops the cached service connection state, as a reopen does.
        /// </summary>
        private void OnSdpChannelOnCreateTlsSession(string msg)
        {
            _serviceConnectionState = null;
        }

        private void OnNetworkConnectivityChanged(Timestamped<ConnectivityState> connectivityState)
        {
            // Passes only the connectivity value to the UI; the timestamp is dropped.
            UiCallbackTarget?.OnNetworkConnectivityChanged(connectivityState.Value);
        }

        private void OnSdpChannelExceptionOnOpening(Exception e)
        {
            // Only exceptions that SdpSignoutConditions recognise sign the user out; others are
            // ignored here.
            if (SdpSignoutConditions.CausesSignOut(e, out var message))
            {
                this._loginSvc.Logout(message);
            }
        }

        private void OnUiDisconnect(object s, EventArgs e)
        {
            // The cached service state is replayed only when one exists. The connected flag is
            // read from the VPN now, not from when the state arrived.
            if (_serviceConnectionState != null)
                this.UiCallbackTarget
                    ?.OnSdpServiceConnectionUpdate(new OnSdpServiceConnectionUpdateArgs(
                        _serviceConnectionState,
                        Vpn.CurrentConnectionState == VPNConnectionState.Connected));
            if (Channel.State == SdpChannelState.Open)
            {
                UiCallbackTarget
                    ?.OnSdpChannelRecoveryEnded();
            }
            else
            {
                UiCallbackTarget
                    ?.OnSdpChannelRecoveryBegan();
            }

            // Only a recorded success is replayed; a failed or unknown check result is not sent.
            if (UserContext.DpcCheckSucceeded == true)
            {
                this.UiCallbackTarget?.OnSecurityCheckCompleted(new OnSecurityCheckCompletedArgs(true, null));
            }

            this.UiCallbackTarget
                ?.OnSwgEnabledChanged(new SwgStateAndError
                {
                    Enabled = UserContext.IsSwgEnabled,
                    IsError = false
                });
            this.UiCallbackTarget
                ?.OnChannelUpdate(new OnChannelUpdateArgs(this.UserContext.UserState, this.UserContext.PlanId));
        }

        public bool IsStarted()
        {
            return _isStarted;
        }

        /// <summary>
        /// Marked Conditional, so the compiler keeps calls to it only while SDPV2 is defined.
        /// </summary>
        [Conditional("SDPV2")]
        private void ChangeToSdpV2()
        {
            _isStarted = true;
        }

        [Conditional("SDPV2")]
        private void SetSdpCodeList()
        {
            // A null id list leaves the code list empty. GUIDs that do not map to an SdpCode are
            // skipped.
            var guids = _sdpEventSource.GetEventIds();
            if (guids == null)
            {
                return;
            }

            foreach (var guid in guids)
            {
                if (ConvertToSdpId(guid, out var sdpCode))
                {
                    _sdpCodes.Add(sdpCode);
                }
            }
        }

        /// <summary>
        /// Maps the two SDPv2 event GUIDs for SWG and global config to their SdpCode values; any
        /// other GUID returns false with code set to its default.
        /// </summary>
        private static bool ConvertToSdpId(Guid guid, out SdpCode code)
        {
            if (guid == sdpv2.api.model.event_ids.EVENT_ID_SDPV2_SWG_ON_UPDATE)
            {
                code = SdpCode.Event_SwgState_OnUpdate;
                return true;
            }

            if (guid == sdpv2.api.model.event_ids.EVENT_ID_SDPV2_GLOBAL_CONFIG_ON_UPDATE)
            {
                code = SdpCode.Event_Config_OnUpdate;
                return true;
            }

            code = default;
            return false;
        }
    }
}
