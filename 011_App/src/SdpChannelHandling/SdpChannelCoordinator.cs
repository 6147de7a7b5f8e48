/*
 * Turns events and messages from an SDP channel into updates of configuration, the user profile,
 * the device context, VPN networks, the device posture (DPC) bundle and the UI callbacks. The
 * constructor hooks handlers onto the channel, the bundle control, the UI callbacks holder and the
 * connectivity monitor. After that, control enters mostly through SdpChannelOnMessageReceived,
 * which dispatches on the message's SdpCode and then checks whether the message should sign the
 * user out or start a recovery. Handlers share state in fields, such as the last service
 * connection state, the last pinged host and gateway, and the log requests already handled.
 * Defining SDPV2 keeps calls to the Conditional methods below compiled in.
 */
#define SDPV2

using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Configuration;
using DorlaTor.Core.Connectivity;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.EventReporters;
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
using DorlaTor.Service.DPCService.consts;
using System.Linq;
using ConfigManagerApi.Constants;
using sdpv2.api.model;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using App.Ipc;
using ChannelManagement;
using DeviceState;
using DpcNotices;
using EventSubscriptions;
using LogsCollection;
using Networking.Routes;
using PreLoginStorage;
using ProfileSync;
using DorlaTor.Agent.Analytics;
using SdpBundles;
using SessionRecovery;
using Sessions.Notifications;
using SwgAgent;
using UserProfileHost;
using UserSessions;
using VpnService;
using TrustedNetworks;
using DorlaTor.Core.Sdp.Services;
using ChinaConnectivityContracts;
using ConfigurationManager = DorlaTor.Core.Configuration.ConfigurationManager;

namespace SdpChannelHandling
{
    public partial class SdpChannelCoordinator
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly IServiceConfigSvc _serviceConfigSvc;
        private readonly UserProfileManager _userProfileManager;
        private readonly IConnectivityMonitor _connectivityMonitor;
        private readonly ILoginSvc _loginSvc;
        private readonly IUserSessionManager _userSessionManager;
        private readonly SwgManager _swgManager;
        private readonly GlobalConfigManager _globalConfigManager;
        private readonly INetworkManager _networkManager;
        private readonly YarkonEventReporter _eventReporter;
        private readonly object _vpnStartStopLock;
        /// <summary>
        /// Starts empty and grows only through UpdateSupportedEventsFromAvailableConfigs; SdpCodes
        /// exposes it read-only.
        /// </summary>
        private readonly List<SdpCode> _supportedEvents;

        private CancellationTokenSource _cancellationSource;

        private UserProfileService _userProfileService;
        private IPAddress _lastHostIpAddress;
        private IPAddress _lastGatewayIpAddress;
        /// <summary>
        /// Round trip in milliseconds of the latest background ping to the SDP host; -1 before any
        /// ping and after a ping that did not succeed.
        /// </summary>
        private int _initialPingMillis;
        private string _hostAddress;
        /// <summary>
        /// Holds the connectivity subscription created in the constructor.
        /// </summary>
        private readonly List<IDisposable> _configStatusesList;
        private readonly IEventRegistry _eventRegistry;
        private readonly TrustedNetworkMonitor _trustedNetworkMonitor;
        private readonly IHolder<ISvcToUiCallbacks> _uiEventCallbacksFactory;
        private readonly ISdpChannel<SdpChannelState> _sdpChannel;
        private readonly IChannelManager _channelManager;
        private readonly IDeviceContextState _deviceContextState;
        private readonly ISdpBundleControl _sdpBundleControl;
        private readonly IVpnServiceHost _vpnServiceHost;
        /// <summary>
        /// Last state parsed from a ServiceConnection_onUpdate message; null until one arrives and
        /// reset to null when a TLS session is created or the channel reopens, so a UI attached
        /// later is not sent a stale state.
        /// </summary>
        private ServiceConnectionState _serviceConnectionState;
        private readonly LogsCollectionService _logsCollectionService;
        /// <summary>
        /// Set only by RegisterSdpV2EventsAndHandlers, so it stays false when SDPV2 is not defined
        /// and that call is removed.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Request IDs of log collections already started, so a repeated trigger with the same ID
        /// does not collect again; the shown code never removes entries.
        /// </summary>
        private readonly List<string> _coreWorkCompleteHandles;
        private readonly InMemoryPreLoginStateStore _preLoginStateStore;
        private readonly ConfigurationManager _configurationProvider;
        private readonly ISessionNotifier _sessionNotifier;
        private readonly IDpcEventReporter _dpcEventReporter;
        private readonly IConnectionDecisionEvaluator _connectionDecisionEvaluator;
        private readonly ChinaConnectivityManager _chinaMissingLicenseRecoveryHandler;

        private IHolder<ISvcToUiCallbacks> UiCallbacksHolder => _uiEventCallbacksFactory;
        public IReadOnlyList<SdpCode> SdpCodes => _supportedEvents.AsReadOnly();
        /// <summary>
        /// Null when the holder is null or holds no callbacks yet, which is why every UI
        /// notification below uses the null-conditional call.
        /// </summary>
        public ISvcToUiCallbacks UiCallbacks => UiCallbacksHolder?.GetValue();
        private ISdpChannel<SdpChannelState> Channel => _sdpChannel;
        private IDeviceContextState DeviceContext => _deviceContextState;
        private IVpnServiceHost VpnServiceHost => _vpnServiceHost;

        /// <summary>
        /// The last two parameters are optional: with no evaluator, provider readiness updates are
        /// skipped, and with no China manager a missing China license falls back to sign-out.
        /// </summary>
        public SdpChannelCoordinator(
                IHolder<ISvcToUiCallbacks> uiEventCallbacksFactory,
                ISdpChannel<SdpChannelState> sdpChannel,
                IChannelManager channelManager,
                IServiceConfigSvc serviceConfigSvc,
                IDeviceContextState deviceContextState,
                ISdpBundleControl sdpBundleControl,
                IVpnServiceHost vpnServiceHost,
                UserProfileManager userProfileManager,
                ILoginSvc loginSvc,
                IUserSessionManager userSessionManager,
                IConnectivityMonitor connectivityMonitor,
                SwgManager swgManager,
                TrustedNetworkMonitor trustedNetworkMonitor,
                LogsCollectionService logsCollectionService,
                GlobalConfigManager globalConfigManager,
                INetworkManager networkManager,
                YarkonEventReporter eventReporter,
                IEventRegistry eventRegistry,
                UserProfileService userProfileService,
                InMemoryPreLoginStateStore preLoginStateStore,
                ConfigurationManager configurationProvider,
                ISessionNotifier sessionNotifier,
                IDpcEventReporter dpcEventReporter,
                IConnectionDecisionEvaluator connectionDecisionEvaluator = null,
                ChinaConnectivityManager chinaMissingLicenseRecoveryHandler = null)
        {
            _vpnStartStopLock = new object();
            _supportedEvents = new List<SdpCode>();
            // -1 marks that no successful ping has been measured yet.
            _initialPingMillis = -1;
            _configStatusesList = new List<IDisposable>();
            _coreWorkCompleteHandles = new List<string>();
            _connectionDecisionEvaluator = connectionDecisionEvaluator;
            _chinaMissingLicenseRecoveryHandler = chinaMissingLicenseRecoveryHandler;
            _uiEventCallbacksFactory = uiEventCallbacksFactory;
            _sdpChannel = sdpChannel;
            _channelManager = channelManager;
            _deviceContextState = deviceContextState;
            _sdpBundleControl = sdpBundleControl;
            // From here on, every DPC result from the bundle control arrives in
            // OnDpcResultReceived.
            _sdpBundleControl.AddBundleListener(OnDpcResultReceived);
            _vpnServiceHost = vpnServiceHost;
            _userProfileManager = userProfileManager;
            _serviceConfigSvc = serviceConfigSvc;
            _loginSvc = loginSvc;
            _userSessionManager = userSessionManager;
            _connectivityMonitor = connectivityMonitor;
            _swgManager = swgManager;
            _eventReporter = eventReporter;
            _logsCollectionService = logsCollectionService;
            _eventRegistry = eventRegistry;
            _userProfileService = userProfileService;
            _preLoginStateStore = preLoginStateStore;
            // When the UI callbacks are replaced, OnUiCallbacksChanged resends the current state
            // to the new receiver.
            UiCallbacksHolder.AddChangedHandler(OnUiCallbacksChanged);
            sdpChannel.MessageReceived += SdpChannelOnMessageReceived;
            sdpChannel.Transitioned += SdpChannelOnTransitioned;
            sdpChannel.Reopened += OnSdpChannelReopened;
            sdpChannel.ExceptionOnOpening += SdpChannelOnExceptionOnOpening;
            sdpChannel.OnCreateTlsSession += SdpChannel_OnCreateTlsSession;
            sdpChannel.OnTlsSessionHostResolved += SdpChannel_OnTlsSessionHostResolved;

            var connectivityStateSubscription =
                    _connectivityMonitor.ConnectivityChanges
                                  .Subscribe(value =>
                                  {
                                      // Each connectivity change is forwarded to the UI only when
                                      // a callbacks object is present; otherwise it is dropped.
                                      UiCallbacks?.OnNetworkConnectivityChanged(value.Value);
                                  });
            // This replaces the list created earlier with one that holds the connectivity
            // subscription.
            _configStatusesList = new List<IDisposable>
                {
                    connectivityStateSubscription
                };

            _trustedNetworkMonitor = trustedNetworkMonitor;
            _globalConfigManager = globalConfigManager;
            _networkManager = networkManager;
            _configurationProvider = configurationProvider;
            _sessionNotifier = sessionNotifier;
            _dpcEventReporter = dpcEventReporter;

            // With SDPV2 defined this call compiles in and sets _isInitialized; without it the
            // compiler drops the call.
            RegisterSdpV2EventsAndHandlers();
        }

        public bool IsInitialized()
        {
            return _isInitialized;
        }

        /// <summary>
        /// Conditional("SDPV2") removes calls to this method when the symbol is not defined at the
        /// call site.
        /// </summary>
        [Conditional("SDPV2")]
        private void RegisterSdpV2EventsAndHandlers()
        {
            _isInitialized = true;
        }

        [Conditional("SDPV2")]
        private void UpdateSupportedEventsFromAvailableConfigs()
        {
            // A null ID list leaves _supportedEvents unchanged. Matching IDs are appended without
            // a duplicate check, so a second run adds the same codes again.
            var configIds = _channelManager.ListChannelIds();
            if (configIds == null)
                return;

            foreach (var configId in configIds)
            {
                if (TryGetSdpCodeForSdpv2(configId, out var sdpCode))
                {
                    _supportedEvents.Add(sdpCode);
                }
            }
        }

        /// <summary>
        /// Maps the two known SDPv2 event IDs to SdpCodes. Any other ID yields false and is skipped
        /// by the caller.
        /// </summary>
        private static bool TryGetSdpCodeForSdpv2(Guid configId, out SdpCode sdpCode)
        {
            if (configId == event_ids.EVENT_ID_SDPV2_SWG_ON_UPDATE)
            {
                sdpCode = SdpCode.SWGNonSplitDefinitions_onUpdate;
                return true;
            }

            if (configId == event_ids.EVENT_ID_SDPV2_GLOBAL_CONFIG_ON_UPDATE)
            {
                sdpCode = SdpCode.GlobalConfig_onUpdate;
                return true;
            }

            // Assigned only because an out parameter must be set; callers ignore it when the
            // method returns false.
            sdpCode = 0;
            return false;
        }

        /// <summary>
        /// Runs when the TLS session's host is resolved. It records the host for the service
        /// config, prepares network details on the first pass, and then asks the network manager
        /// about the host, logging the result as the route status.
        /// </summary>
        private void SdpChannel_OnTlsSessionHostResolved(string hostAddress)
        {
            _serviceConfigSvc.SetHostAddress(hostAddress);
            // The boolean result is not used here.
            _networkManager.IsNetworkAllowed(hostAddress);

            if (!_networkManager.GetIsSecured())
            {
                Logger.Info("SDP_CHNL: First iteration of routes manager, retrieving settings...");
                try
                {
                    // A failure is logged and swallowed so the route step further down still runs.
                    _networkManager.Initialize();
                }
                catch (Exception e)
                {
                    Logger.Warn(e, "SDP_CHNL: Failed to initialize default network information details");
                }
            }
            else
            {
                // These branches only log; nothing is changed while the VPN is connecting or
                // connected.
                if (VpnServiceHost.CurrentConnectionState == VPNConnectionState.Disconnected)
                {
                    if (!_networkManager.IsNetworkUp())
                    {
                        Logger.Warn("Network " + _networkManager.NetworkId +
                                    " routes weren't updated");
                    }
                    else
                    {
                        Logger.Info("Network " + _networkManager.NetworkId + " is missing.");
                    }
                }
                else
                {
                    Logger.Info("VPN is connected, skipping UpdateNetworkDetails in SDP handler");
                }
            }

            try
            {
                // The second argument is passed as false; any exception is logged as a failed
                // route creation and not rethrown.
                var status = _networkManager.IsTrustedNetwork(hostAddress, false);
                Logger.Info($"SDP route to {hostAddress} added: {status}");
            }
            catch (Exception e)
            {
                Logger.Warn(e, "SDP_CHNL: Failed to create IP route to SDP server at: " + hostAddress);
            }
        }

        /// <summary>
        /// Reads the channel's current State rather than the transition tuple. Every state other
        /// than Open, including Closed, reports that recovery began.
        /// </summary>
        private void SdpChannelOnTransitioned(object sender, (SdpChannelState, SdpChannelState) transition)
        {
            if (Channel.State == SdpChannelState.Open)
            {
                UiCallbacks?.OnSdpChannelRecoveryEnded();
            }
            else
            {
                UiCallbacks?.OnSdpChannelRecoveryBegan();
            }

            if (Channel.State == SdpChannelState.Closed)
            {
                Logger.Info("SDP channel closed");
            }
        }

        /// <summary>
        /// Resends the known state to newly attached UI callbacks. A service connection update goes
        /// only when one has been received. Compliance is resent only when it is Compliant, so
        /// Disabled or NonCompliant results are not replayed here.
        /// </summary>
        private void OnUiCallbacksChanged(object sender, EventArgs e)
        {
            if (_serviceConnectionState != null)
            {
                UiCallbacks?.OnSdpServiceConnectionUpdate(new OnSdpServiceConnectionUpdateArgs(_serviceConnectionState,
                    VpnServiceHost.CurrentConnectionState == VPNConnectionState.Connected));
            }

            if (Channel.State == SdpChannelState.Open)
            {
                UiCallbacks?.OnSdpChannelRecoveryEnded();
            }
            else
            {
                UiCallbacks?.OnSdpChannelRecoveryBegan();
            }

            if (_sdpBundleControl.GetBundle().GetComplianceStatus() == DPCComplianceStatus.Compliant)
            {
                UiCallbacks?.OnSecurityCheckStatusChanged(SecurityCheckStatus.Passed);
            }

            UiCallbacks?.OnSwgEnabledChanged(new SwgStateAndError { Enabled = DeviceContext.IsSwgEnabled, IsError = false });
            UiCallbacks?.OnChannelUpdate(new OnChannelUpdateArgs(DeviceContext.UserState, DeviceContext.PlanId));
        }

        /// <summary>
        /// An exception while opening leads to logout only when SdpSignoutConditions says it causes
        /// sign-out. A China-license-missing event that the China manager accepts returns early and
        /// skips the logout.
        /// </summary>
        private void SdpChannelOnExceptionOnOpening(Exception exception)
        {
            SdpSignoutConditionNotification sdpSignoutNotification;
            if (SdpSignoutConditions.CausesSignOut(exception, out sdpSignoutNotification))
            {
                if (exception is SdpChannelEventException eventException
                    && IsKnownLicenseMissingAtSdpOpen(eventException.EventMessage, "channel-open"))
                    return;

                _loginSvc.Logout(sdpSignoutNotification);
            }
        }

        /// <summary>
        /// Returns true only when the message reports a missing China license, a China manager is
        /// registered, and its OnChinaLicenseMissing returns true without throwing. For example, if
        /// the manager returns false, the method returns false and the caller goes on to sign the
        /// user out.
        /// </summary>
        private bool IsKnownLicenseMissingAtSdpOpen(Message message, string stage)
        {
            if (!SdpSignoutConditions.IsChinaLicenseMissing(message))
                return false;

            Logger.Info($"{ChannelError.Codes.LicenseMissing} received on the SDPv1 channel at {stage}");
            if (_chinaMissingLicenseRecoveryHandler == null)
            {
                Logger.Warn("China license missing at " + stage +
                            " but the China manager is not registered; falling back to sign-out");
                return false;
            }

            try
            {
                if (!_chinaMissingLicenseRecoveryHandler.OnChinaLicenseMissing())
                {
                    Logger.Warn("China license missing at " + stage +
                                " but no revert was accepted; falling back to sign-out");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "China license revert threw at " + stage + "; falling back to sign-out");
                return false;
            }

            Logger.Info("SDP rejected the channel at " + stage + " for a missing China license; reverting to Global");
            return true;
        }

        /// <summary>
        /// A new TLS session clears the service connection state, so OnUiCallbacksChanged does not
        /// replay a state from the old session.
        /// </summary>
        private void SdpChannel_OnCreateTlsSession(string sessionId)
        {
            _serviceConnectionState = null;
        }

        /// <summary>
        /// Handles a GlobalConfig_onUpdate. The raw content is stored as the SDPv1 global source,
        /// and the resolved Global configuration is read back; that resolved text, not the raw
        /// content, is what gets parsed. Exceptions are caught and logged by the message handler
        /// that calls this method.
        /// </summary>
        private void SdpChannelOnTransitioned_GlobalConfig_onUpdate(SdpChannel sdpChnl, string content)
        {
            ChannelConnection channelConnection = null;
            // Waits up to 2000 ms for the channel to have a connection and throws a
            // TimeoutException if it is still null by then.
            if (!SpinWait.SpinUntil(() => (channelConnection = sdpChnl.Connection) != null, 2000))
            {
                throw new TimeoutException("Failed to update networks due to SDP Channel connection not being updated in time.");
            }

            Logger.Info("GlobalConfig processed by SDPv1");
            _configurationProvider.UpdateConfiguration(CMConfigurationSource.SDPV1Global, content);
            var message = _configurationProvider.GetConfiguration(CMConfigurationSource.Global);
            if (string.IsNullOrEmpty(message))
            {
                throw new Exception("[SDPv1] Failed to get global configuration from configuration manager");
            }
            // The same JSON is parsed twice: once as the app config and once as the global config.
            var appConfig = JsonHelper.DeserializeAndVerify<SdpAppConfig>(message);
            // WebApi.AppConfig is set before the runtime settings below read its resolver and
            // template values.
            WebApi.AppConfig = appConfig;
            var config = JsonHelper.DeserializeAndVerify<GlobalConfig>(message);
            _globalConfigManager.OnGlobalConfigReceived(config);
            // Assumes the global config manager already holds the config received on the previous
            // line.
            _globalConfigManager.SaveUninstallKeyConfig(DeviceContext.UserSid);
            WebApi.AgentConfigEndpointUrl = config.AgentConfigEndpointUrl;
            WebApi.AgentConfigCheckInterval = config.AgentConfigCheckInterval;
            // The session timeout takes the same value as the agent config check interval.
            _sessionNotifier.SetSessionTimeout(config.AgentConfigCheckInterval);
            DeviceContext.SetDefaultRotationInterval();

            // Blank resolver addresses are filtered out. For example, a set primary and an empty
            // secondary give a one-element array.
            var serviceRuntimeSettings = new ServiceRuntimeSettings()
            {
                NetworkDomainNameResolvers = new[] { WebApi.AppConfig.PrimaryNetworkIpResolver,
            WebApi.AppConfig.SecondaryNetworkIpResolver }.Where(str => !string.IsNullOrWhiteSpace(str)).ToArray(),
                OpenVpnConfigTemplate = WebApi.AppConfig.OpenVpnConfigTemplate
            };
            _serviceConfigSvc.SetRuntimeSettings(serviceRuntimeSettings);

            // A troubleshooting override of the latest version is applied after the runtime
            // settings are sent and before the UI is told about the config.
            if (!string.IsNullOrEmpty(Troubleshooting.OverrideLatestVersion()))
            {
                ((SdpAppConfig)WebApi.AppConfig).LatestVersion = Troubleshooting.OverrideLatestVersion();
            }
            UiCallbacks?.OnAppConfigReceived(appConfig);
        }

        /// <summary>
        /// This is an async void event handler. Failures inside the try are logged, not rethrown,
        /// and the sign-out check after the try still runs. Only the early return for channel
        /// reopening skips it. After an await, the rest of the handler continues later, while the
        /// raiser of the event has already moved on.
        /// </summary>
        private async void SdpChannelOnMessageReceived(object sender, Message sdpMessage)
        {
            var sdpChnl = (SdpChannel)sender;
            Logger.Trace($"SdpMESSAGE ({sdpMessage.Code})");

            try
            {
                // When the channel is going to be reopened, the message is dropped entirely,
                // including the sign-out check at the end.
                if (SdpChannelRecovery.ShouldReopenChannel(sdpMessage, sdpChnl.Connection, _preLoginStateStore))
                {
                    Logger.Trace($"Skipping OnSdpChannelOnMessageReceived({sdpMessage.Code}) due to QuickServiceRestartLoginFix");
                    return;
                }

                // Network config flow: wait for the connection, store the raw user profile as the
                // SDPv1 source, read back the resolved UserProfile configuration, parse it, apply
                // it to the profile, refresh trusted-network handling, then set keep-alive.
                if (sdpMessage.Code == SdpCode.Event_NetworkConfig_onUpdate)
                {
                    ChannelConnection channelConnection = null;
                    // Waits up to 2000 ms for a connection, as in the global config path; on
                    // timeout the exception is logged by the outer catch.
                    if (!SpinWait.SpinUntil(() => (channelConnection = sdpChnl.Connection) != null, 2000))
                    {
                        throw new TimeoutException("Failed to update networks due to SDP Channel connection not being updated in time.");
                    }
                    var message = sdpMessage.ContentString;
                    _configurationProvider.UpdateConfiguration(CMConfigurationSource.SDPV1UserProfile, message);
                    message = _configurationProvider.GetConfiguration(CMConfigurationSource.UserProfile);
                    if (string.IsNullOrEmpty(message))
                    {
                        throw new Exception("[SDPv1] Failed to get user profile configuration from configuration manager");
                    }

                    Logger.Trace("...deserialize app settings");
                    var appSetting = JsonHelper.DeserializeAndVerify<AppSettings>(message);

                    Logger.Trace("...update settings");

                    if (appSetting.All.TrustedWiredNetworks != null)
                    {
                        foreach (var setting in appSetting.All.TrustedWiredNetworks.Value)
                        {
                            Logger.Info(setting.ToString());
                        }
                    }
                    // The profile provider is marked Pending while settings are applied, and the
                    // finally block marks it Ready even when applying throws.
                    _connectionDecisionEvaluator?.UpdateProviderState("profile", ProviderReadiness.Pending);

                    try
                    {
                        await UpdateUserProfileSettingsFromSdp(appSetting);

                        // When the profile has trusted web servers or the device is on a trusted
                        // network, the monitor gets the servers and rechecks only while the VPN is
                        // disconnected. Otherwise, if SWG is disabled, a disabled SWG state is
                        // raised.
                        if (_userProfileManager.GetCurrentUserProfile().TrustedWebServers.Any() || _trustedNetworkMonitor.IsConnectedToTrustedNetwork())
                        {
                            _trustedNetworkMonitor.SetTrustedWebServers(_userProfileManager.GetCurrentUserProfile().TrustedWebServers);
                            if (VpnServiceHost.CurrentConnectionState == VPNConnectionState.Disconnected)
                                _trustedNetworkMonitor.RecheckNetworkEnvironment();
                        }
                        else if (_trustedNetworkMonitor.IsSwgDisabled())
                        {
                            _trustedNetworkMonitor.RaiseSwgStateChanged(false);
                        }
                    }
                    finally
                    {
                        _connectionDecisionEvaluator?.UpdateProviderState("profile", ProviderReadiness.Ready);
                    }

                    Logger.Trace("...set keep-alive settings");
                    // Missing keep-alive values are sent as 0.
                    sdpChnl.SetKeepAliveSettings(appSetting.Win.KeepaliveProbes?.Value ?? 0,
                        appSetting.Win.KeepaliveTimeout?.Value ?? 0);
                }
                else if (sdpMessage.Code == SdpCode.GlobalConfig_onUpdate)
                {
                    SdpChannelOnTransitioned_GlobalConfig_onUpdate(sdpChnl, sdpMessage.ContentString);
                }
                else if (sdpMessage.Code == SdpCode.SWGNonSplitDefinitions_onUpdate)
                {
                    Logger.Trace("Received SDPv1 SWG policy; skipping parsing (only SDPv2 SWG is supported)");
                }
                else if (sdpMessage.Code == SdpCode.DPCState_onUpdate)
                {
                    // Not awaited, so exceptions from HandleDpcMessage are not caught by the catch
                    // below.
                    _ = HandleDpcMessage(sdpMessage);
                }
                else if (sdpMessage.Code == SdpCode.Event_Channel_OnUpdate)
                {
                    // Channel update flow: persist the channel, user, account and session secret
                    // state, report closure, push the user ID and names into the profile and
                    // device context, set the session credentials, and handle routes on close.
                    Logger.Log(LogLevel.Info, $"Got {nameof(SdpCode.Event_Channel_OnUpdate)} event, state: {sdpChnl.Connection.State}");

                    if (sdpChnl.Connection.State.IsAnyOf(ChannelConnection.States.Open, ChannelConnection.States.Resumed))
                    {
                        // When the message has no channel state, the stored SDPv1 channel state is
                        // left unchanged.
                        if (sdpChnl.Connection.ChannelState != null)
                        {
                            _configurationProvider.UpdateConfiguration(CMConfigurationSource.SDPV1ChannelState, JsonConvert.SerializeObject(sdpChnl.Connection.ChannelState));
                        }
                        else
                        {
                            Logger.Warn("Channel message has no channel state, keeping the stored one");
                        }

                        // Each value goes through the configuration manager, and the resolved
                        // result is written back onto the connection before the code below reads
                        // it.
                        sdpChnl.Connection.UserState = _configurationProvider.StoreAndResolveConfiguration(sdpChnl.Connection.UserState, CMConfigurationSource.SDPV1UserState, CMConfigurationSource.UserState);
                        sdpChnl.Connection.AccountState = _configurationProvider.StoreAndResolveConfiguration(sdpChnl.Connection.AccountState, CMConfigurationSource.SDPV1AccountState, CMConfigurationSource.AccountState);
                        sdpChnl.Connection.SessionSecret = _configurationProvider.StoreAndResolveConfiguration(sdpChnl.Connection.SessionSecret, CMConfigurationSource.SDPV1SessionSecrets, CMConfigurationSource.SessionSecrets);
                    }

                    if (sdpChnl.Connection.State == ChannelConnection.States.Closed)
                    {
                        sdpChnl.ReportYarkonEvent(
                            ReportingEvent.BuildEvent(
                                "Sdp",
                                "sdp|channel|close")
                            .WithErrorAndCallStack(sdpChnl.Connection.CloseReason.ToString(), sdpChnl.Connection.CloseReason.ToString(),
                                Environment.StackTrace, "Sdp error")
                        );
                    }

                    // The user ID goes to the logging context, WebApi and the profile whenever
                    // channel state exists, whatever the connection state is.
                    if (sdpChnl.Connection.ChannelState != null)
                    {
                        GlobalDiagnosticsContext.Set("UserId", sdpChnl.Connection.ChannelState.UserId);
                        WebApi.UserId = sdpChnl.Connection.ChannelState.UserId;
                        _userProfileManager.GetCurrentUserProfile().UserID = sdpChnl.Connection.ChannelState.UserId;
                    }

                    DeviceContext.UserState = sdpChnl.Connection.UserState;
                    DeviceContext.PlanId = sdpChnl.Connection.AccountState?.PlanId;
                    UiCallbacks?.OnChannelUpdate(new OnChannelUpdateArgs(DeviceContext.UserState, DeviceContext.PlanId));

                    if (sdpChnl.Connection.UserState != null)
                    {
                        _userProfileManager.GetCurrentUserProfile().UserFirstName = sdpChnl.Connection.UserState.FirstName;
                        _userProfileManager.GetCurrentUserProfile().UserLastName = sdpChnl.Connection.UserState.LastName;

                        // Names are saved only when the connection carries a user state.
                        _userProfileManager.SaveSettings2(false, false);
                    }

                    if (sdpChnl.Connection.State.IsAnyOf(ChannelConnection.States.Open, ChannelConnection.States.Resumed))
                    {
                        if (sdpChnl.Connection.SessionSecret != null)
                        {
                            // The session secret is stored in protected form before the profile is
                            // saved.
                            _userProfileManager.GetCurrentUserProfile().ProtectedSessionSecretUserName = StringProtection.Protect(sdpChnl.Connection.SessionSecret.AccessKey);
                            _userProfileManager.GetCurrentUserProfile().ProtectedSessionSecretPassword = StringProtection.Protect(sdpChnl.Connection.SessionSecret.SecretKey);

                            _userProfileManager.SaveSettings2(false, false);
                        }

                        // When the connection has no secret, a pair is built from the profile's
                        // stored values. It is written back onto the connection and the device
                        // context, so VPNConfig_Saver_onUpdate can find it later.
                        var sessionSecretPair = sdpChnl.Connection.SessionSecret ?? new SessionSecretPair()
                        {
                            AccessKey = _userProfileManager.GetCurrentUserProfile().SessionSecretUserName,
                            SecretKey = _userProfileManager.GetCurrentUserProfile().SessionSecretPassword
                        };

                        DeviceContext.SessionSecret = sdpChnl.Connection.SessionSecret = sessionSecretPair;

                        WebApi.CurrentUser = new SmbWebApiUser()
                        {
                            VpnUsername = sessionSecretPair.AccessKey,
                            VpnPassword = sessionSecretPair.SecretKey,
                        };

                        Logger.Trace($"Connection = 0x{sdpChnl.Connection.GetHashCode():X8}, hasSessionSecret={!string.IsNullOrEmpty(sdpChnl.Connection.SessionSecret?.AccessKey)}, lastDefaultGw={_networkManager.GetLocalAddress()}");

                        // Parse throws when the host address is not an IP literal. That skips
                        // SetSdpControllerAddress and ends in the outer catch.
                        _ = IPAddress.Parse(sdpChnl.Session.HostAddress);
                        _serviceConfigSvc.SetSdpControllerAddress(sdpChnl.Session.HostAddress);
                    }

                    if (sdpChnl.Connection.State == ChannelConnection.States.Closed)
                    {
                        // On close, routes are reset and the result of IsNetworkAllowed is logged
                        // as the route delete outcome.
                        _networkManager.ResetRoutes();
                        var status = _networkManager.IsNetworkAllowed(sdpChnl.Session.HostAddress);
                        var logLevel = status ? LogLevel.Info : LogLevel.Warn;
                        Logger.Log(logLevel, "SDP Channel RouteDelete " + (status ? "succeeded" : "failed"));
                    }
                }
                else if (sdpMessage.Code == SdpCode.VPNConfig_Saver_onUpdate)
                {
                    // VPN config flow: wait for the connection, take the user ID and credentials,
                    // fill in split-tunnel defaults, and hand the networks to the VPN service
                    // host.
                    ChannelConnection channelConnection = null;
                    if (!SpinWait.SpinUntil(() => (channelConnection = sdpChnl.Connection) != null, 2000))
                    {
                        throw new TimeoutException("Failed to update networks due to SDP Channel connection not being updated in time.");
                    }

                    var currentUser = WebApi.CurrentUser;
                    Logger.Trace($"hasUsername={!string.IsNullOrEmpty(currentUser?.VpnUsername)}, hasPassword={!string.IsNullOrEmpty(currentUser?.VpnPassword)}, connection={channelConnection}");
                    // Throws if the connection has no channel state; the outer catch logs it.
                    var username = channelConnection.ChannelState.UserId;
                    // Credentials come from the connection's session secret or, failing that, from
                    // WebApi.CurrentUser, which is set by the channel update path.
                    var id = channelConnection.SessionSecret ?? new SessionSecretPair()
                    {
                        AccessKey = currentUser.VpnUsername,
                        SecretKey = currentUser.VpnPassword
                    };

                    var vpnCfg = sdpMessage.GetContent<SmbVpnConfigs>();
                    // Mutates the parsed configs in place before they are wrapped in VpnNetworks.
                    ApplySplitTunnelDefaults(vpnCfg);
                    var networkMetadata =
                            new VpnNetworks(vpnCfg, id, username);
                    VpnServiceHost.UpdateVpnNetworks(networkMetadata);
                }
                else if (sdpMessage.Code == SdpCode.ServiceConnection_onUpdate)
                {
                    // Replaces the stored state that OnUiCallbacksChanged replays to the UI.
                    _serviceConnectionState = ServiceConnectionState.GetFromJson(sdpMessage.ContentString);
                    // Read before any Reconnect below, so the UI receives the VPN state as it was
                    // when the message arrived.
                    var inConnectedByUserState = VpnServiceHost.CurrentConnectionState == VPNConnectionState.Connected;

                    // Only a Closed state whose reason is SocketClosed triggers a reconnect.
                    if (_serviceConnectionState.State == ServiceConnectionState.Codes.Closed &&
                        _serviceConnectionState.CloseReason == ServiceConnectionState.CloseReasons.SocketClosed)
                        VpnServiceHost.Reconnect("Event_ServiceConnection_OnUpdate - socket closed");

                    // Any state type other than WireGuard sets the diagnostics value to null.
                    var clientAddress = (_serviceConnectionState as WireGuardServiceConnectionState)?.Connection?.ClientAddress;
                    GlobalDiagnosticsContext.Set("ClientAddress", clientAddress);

                    UiCallbacks?.OnSdpServiceConnectionUpdate(new OnSdpServiceConnectionUpdateArgs(_serviceConnectionState, inConnectedByUserState));

                    vPNC_DoPingIfNeeded();
                }
                else if (sdpMessage.Code == SdpCode.ServiceConnection_onError)
                {
                    var sce = sdpMessage.GetContent<ServiceConnectionError>();

                    // Only this exact message text notifies the UI of the error; reporting below
                    // happens for every error.
                    if (sce.Message == "ERR_NETWORK_NO_PERMISSION")
                    {
                        UiCallbacks?.OnSdpServiceConnectionError();
                    }

                    // Maps the numeric message code to an error. For example, NO_WIREGUARD_BINARY
                    // maps to no_wireguard_binary, and any code without a case maps to
                    // connection_failed.
                    var sdpError = (ServiceConnectionError.Codes)sce.MessageCode switch
                    {
                        ServiceConnectionError.Codes.NO_OPENVPN_BINARY => SdpError.no_openvpn_binary,
                        ServiceConnectionError.Codes.NO_PPTP_BINARY => SdpError.no_pptp_binary,
                        ServiceConnectionError.Codes.NO_WIREGUARD_BINARY => SdpError.no_wireguard_binary,
                        _ => SdpError.connection_failed
                    };

                    sdpChnl.ReportSdpConnectFailed(sdpError);
                    sdpChnl.ReportYarkonEvent(
                          ReportingEvent.BuildEvent(
                              "Sdp",
                              "sdp|service_connection_error")
                          .WithErrorAndCallStack(sce.Message, sce.Message, Environment.StackTrace, "Sdp error"));
                }
                else if (sdpMessage.Code == SdpCode.Event_ChannelError_OnUpdate)
                {
                    var sce = sdpMessage.GetContent<ChannelError>();
                    sdpChnl.ReportYarkonEvent(
                          ReportingEvent.BuildEvent(
                              "Sdp",
                              "sdp|channel|error")
                          .WithErrorAndCallStack(sce.Message, sce.Message, Environment.StackTrace, "Sdp error"));
                }
                else if (sdpMessage.Code == SdpCode.Event_Session_onTimeout)
                {
                    sdpChnl.ReportYarkonEvent(
                          ReportingEvent.BuildEvent(
                              "Sdp",
                              "sdp|session|timeout|")
                          .WithErrorAndCallStack("OnSessionTimeout", "OnSessionTimeout", Environment.StackTrace, "Sdp error"));

                }
                else if (sdpMessage.Code == SdpCode.Event_DiagnosticLogsCollection_onTrigger)
                {
                    var request = JsonHelper.DeserializeAndVerify<CollectLogsRequest>(sdpMessage.ContentString);
                    Logger.Info($"Calling to log collection from sdp message handler. message code: {sdpMessage.Code}");
                    // The request ID is recorded before the await, so a repeat trigger that
                    // arrives while the collection runs is ignored.
                    if (!_coreWorkCompleteHandles.Contains(request.RequestId))
                    {
                        _coreWorkCompleteHandles.Add(request.RequestId);

                        await _logsCollectionService.CollectLogs(new CollectLogsArgs()
                        {
                            LogsRequest = request,
                            LogsMode = LogsCollectionMode.AutoLogsCollectionWithSupportTicket
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Fail to parse SDP message : {sdpMessage.Code}, ");
            }

            // Runs after any handling above, even when that handling failed.
            SdpSignoutConditionNotification signoutNotification;
            if (SdpSignoutConditions.CausesSignOut(sdpMessage, out signoutNotification))
            {
                // An accepted China license recovery returns early, so neither renewal nor logout
                // runs.
                if (IsKnownLicenseMissingAtSdpOpen(sdpMessage, "mid-session"))
                {
                    return;
                }

                // A renewable session expiry goes to the session manager instead of logging out.
                // In both branches, faults are only logged by the continuation.
                if (SdpSignoutConditions.IsRenewableSessionExpiry(sdpMessage, DeviceContext.SdpSession))
                {
                    _userSessionManager.HandleRenewableSessionExpiry(signoutNotification)
                        .ContinueWith(t => Logger.Error(t.Exception),
                                      TaskContinuationOptions.OnlyOnFaulted);
                }
                else
                {
                    _loginSvc.Logout(signoutNotification).ContinueWith(t => Logger.Error(t.Exception),
                            TaskContinuationOptions.OnlyOnFaulted);
                }
            }
        }

        /// <summary>
        /// Handles an SDPv1 DPC state message. It is ignored when an SDPv2 bundle is loaded. It
        /// disables the bundle when the sign-in needs no security check or the tenant has DPC off.
        /// Otherwise it starts the cloud fetch and enables the bundle.
        /// </summary>
        public async Task HandleDpcMessage(Message message)
        {
            if (_sdpBundleControl.IsBundleLoaded())
            {
                Logger.Debug("[SDPv1] DPC over SDPv2 enabled - ignoring SDPv1 DPCState_OnUpdate; DPC arrives via SDPv2 push");
                return;
            }

            if (await _loginSvc.IsSecurityCheckNotNeededForSpecificSignIn())
            {
                Logger.Info("DPC check not required for Login With Implicit Token - disabling");
                _sdpBundleControl.SetBundleState(false, string.Empty);
                return;
            }

            Logger.Info("DPC SdpCode.DPCState_onUpdate Event");

            var dpcCheckState = JsonHelper.DeserializeAndVerify<DPCState>(message.ContentString);

            if (!dpcCheckState.Enabled)
            {
                Logger.Info("DPC not required by tenant - disabling");
                _sdpBundleControl.SetBundleState(false, string.Empty);
                return;
            }

            // The fetch is not awaited, so the bundle is enabled before the fetch finishes; the
            // fetch later sets the bundle state.
            _ = FetchDpcStateFromCloud();

            _sdpBundleControl.EnableBundleAsync(false);
        }

        /// <summary>
        /// Refreshes tokens, then fetches the DPC bundle on the thread pool with up to 3
        /// exponential-backoff retries at ratio 2. A thrown fetch or missing data leaves the bundle
        /// enabled with null data. The end event is reported only when data arrives.
        /// </summary>
        private async Task FetchDpcStateFromCloud()
        {
            Logger.Info("Fetching DPC bundle from cloud");
            _eventReporter.ReportEvent(ReportingEventV2.BuildGetDPCPolicyStartEvent(DateTime.UtcNow));

            try
            {
                // A failed refresh is logged and the fetch still runs, possibly with an expired
                // token.
                DeviceContext.CheckAndRefreshTokensIfExpired();
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to refresh tokens - trying to fetch DPC bundle anyway");
            }

            DpcResponse dpcBundle;
            try
            {
                dpcBundle = await Task.Run(() =>
                {
                    // With no SDP session the access token is null and is passed on as null.
                    var accessToken = DeviceContext.SdpSession?.AccessToken;

                    var options = new RequestOptions
                    {
                        UseExponentialBackoff = true,
                        NumRetries = 3,
                        BackoffRatio = 2
                    };

                    return WebApi.NewSmbWebApiClient(null).GetDpcBundle(accessToken, DeviceContext.TenantId, DeviceContext.DeviceId, options);
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to fetch DPC bundle from cloud");
                // Logs the current compliance status before the bundle is reset with no data.
                _dpcEventReporter.LogMessage(_sdpBundleControl.GetBundle().GetComplianceStatus().ToString());
                _sdpBundleControl.SetBundleState(true, null);
                return;
            }

            if (dpcBundle?.Data == null)
            {
                Logger.Error("DPC bundle from cloud is null");
                _dpcEventReporter.LogMessage(_sdpBundleControl.GetBundle().GetComplianceStatus().ToString());
                _sdpBundleControl.SetBundleState(true, null);
                return;
            }

            _eventReporter.ReportEvent(ReportingEventV2.BuildGetDPCPolicyEndEvent(DateTime.UtcNow));

            _sdpBundleControl.SetBundleState(true, dpcBundle.Data);
        }

        /// <summary>
        /// Maps each DPC compliance status to a UI update. Pending changes nothing, and
        /// NonCompliant also logs the user out using the notice's title and message.
        /// </summary>
        private void OnDpcResultReceived(DpcNotice notice)
        {
            Logger.Info($"DPC result received - status={notice.GetComplianceStatus()}");

            switch (notice.GetComplianceStatus())
            {
                case DPCComplianceStatus.Pending:
                    break;
                case DPCComplianceStatus.Disabled:
                    UiCallbacks?.OnSecurityCheckStatusChanged(SecurityCheckStatus.Disabled);
                    break;
                case DPCComplianceStatus.Compliant:
                    UiCallbacks?.OnSecurityCheckStatusChanged(SecurityCheckStatus.Passed);
                    break;
                case DPCComplianceStatus.NonCompliant:
                    var logoutNotification = new LogoutNotification
                    {
                        Title = notice.Title,
                        Message = notice.Message
                    };
                    // Report failed status BEFORE logging out so UI shows "Security check failed" instead of "Disabled"
                    UiCallbacks?.OnSecurityCheckStatusChanged(SecurityCheckStatus.Failed);
                    Logger.Info("DPC check failed - logging out user");
                    // The logout is not awaited; faults are only logged.
                    _loginSvc.Logout(logoutNotification).ContinueWith(
                        t => Logger.Error(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
                    break;
            }
        }

        /// <summary>
        /// Applies platform settings first and then the user profile service's settings. The same
        /// manager instance is passed as both arguments.
        /// </summary>
        private async Task UpdateUserProfileSettingsFromSdp(AppSettings settings)
        {
            var userProfileManager = _userProfileManager;
            _userProfileManager.ApplyPlatformSettings(settings);
            await _userProfileService?.ApplySettingsAsync(userProfileManager, _userProfileManager);
        }

        /// <summary>
        /// A reopened channel clears the service connection state, as a new TLS session does.
        /// </summary>
        private void OnSdpChannelReopened((DateTime, Exception) tlsSessionDeathEvent)
        {
            Logger.Trace("OnSdpChannelReopened");
            _serviceConnectionState = null;
        }

        /// <summary>
        /// After a service connection update: when the SDP host or the default gateway changed since
        /// the last check, the host is pinged once in the background and the round trip kept as the
        /// initial ping (-1 when it does not answer).
        /// </summary>
        private void vPNC_DoPingIfNeeded()
        {
            // The host is read only when the channel is a concrete SdpChannel; otherwise it is
            // null and the parse below fails.
            _hostAddress = (Channel as SdpChannel)?.Session?.HostAddress;
            var gateway = _networkManager.GetGatewayAddress();
            // Returns when the host is not an IP or when both host and gateway match the last
            // ping. For example, the same host behind a new gateway is pinged again.
            if (!IPAddress.TryParse(_hostAddress, out var host) || (host.Equals(_lastHostIpAddress) && Equals(gateway, _lastGatewayIpAddress)))
            {
                return;
            }

            // Host and gateway are recorded before the background ping starts.
            _lastHostIpAddress = host;
            _lastGatewayIpAddress = gateway;
            _ = Task.Run(() =>
            {
                using var ping = new System.Net.NetworkInformation.Ping();
                var reply = ping.Send(host, 2000);
                // A 2000 ms timeout applies. Any non-success status stores -1, and a success
                // stores the round trip cast to int.
                _initialPingMillis = reply.Status == System.Net.NetworkInformation.IPStatus.Success ? (int)reply.RoundtripTime : -1;
                Logger.Info($"SDP host {host} ping: {_initialPingMillis} ms (gateway {gateway})");
            });
        }

        /// <summary>
        /// Fills in split-tunnel settings for VPN configs that do not already have split tunneling
        /// enabled, mutating each config in place. Configs of other types are skipped.
        /// </summary>
        internal void ApplySplitTunnelDefaults(SmbVpnConfigs cfg)
        {
            foreach (var vpnConfig in cfg.AllConfigs())
            {
                if (vpnConfig is not SmbVpnConfig smbCfg)
                {
                    continue;
                }

                // A null Attributes or SplitTunnel counts as not enabled, so such configs get
                // defaults below.
                if (smbCfg.Attributes?.SplitTunnel?.Enabled ?? false)
                {
                    continue;
                }

                Logger.Trace("split tunneling is not enabled- start enable override");
                // Each missing level (Attributes, SplitTunnel, TunnelingAttributes) is created in
                // turn, so the later steps never see null.
                if (smbCfg.Attributes == null)
                {
                    Logger.Warn($"Attributes entry missing on config '{smbCfg.Id}', creating default SplitTunneling definition.");
                    smbCfg.Attributes = new SmbNetworkAttributes();
                }

                var splitTunneling = smbCfg.Attributes.SplitTunnel;
                if (splitTunneling == null)
                {
                    Logger.Warn($"Split tunneling entry missing on config '{smbCfg.Id}', creating default entry.");
                    splitTunneling = new SplitTunneling();
                    smbCfg.Attributes.SplitTunnel = splitTunneling;
                }

                var splitTunnelingAttributes = splitTunneling.TunnelingAttributes;
                if (splitTunnelingAttributes == null)
                {
                    Logger.Warn(
                    $"Split tunneling attributes missing on config '{smbCfg.Id}', creating defaults.");
                    splitTunnelingAttributes = splitTunneling.TunnelingAttributes = new SplitTunnelingAttributes();
                }

                // Only null lists are replaced with empty arrays; existing lists are kept as they
                // are.
                splitTunnelingAttributes.CIDR ??= Array.Empty<string>();
                splitTunnelingAttributes.cidrSharedObjects ??= Array.Empty<string>();
                splitTunnelingAttributes.fqdnSharedObjects ??= Array.Empty<string>();
                splitTunnelingAttributes.updatableObjectIds ??= Array.Empty<string>();
                splitTunnelingAttributes.Exceptions ??= Array.Empty<SplitTunnelingException>();

                // Every config that reaches here ends with split tunneling enabled and
                // exclusionMode set to true, including configs that had explicit attributes but
                // were disabled.
                splitTunneling.Enabled = true;
                splitTunnelingAttributes.exclusionMode = true;
            }
        }
    }
}
