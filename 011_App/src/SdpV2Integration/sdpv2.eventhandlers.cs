/*
 * Routes SDPv2 channel pushes to handlers chosen by event id. The constructor subscribes
 * OnChannelMessage to the channel manager and fills a Guid-to-handler table, and each incoming
 * message's args.ChannelName string is passed to the matching handler as its JSON payload. Most
 * handlers deserialize with type-name handling off and write the payload into the configuration
 * manager under an SDPv2 source. Some then read back a different configuration source and fan the
 * result out to the SWG manager, WebApi statics, session, UI and trusted-network components.
 * Exceptions thrown synchronously by a handler are caught and logged by OnChannelMessage, but work
 * started with Task.Run runs outside that catch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using App.Ipc;
using ChannelInfo;
using ChannelManagement;
using ConfigManagerApi.Constants;
using DeviceState;
using ErrorResponseFields;
using Errors;
using EventReporting;
using NetworkPolicyChecks;
using Newtonsoft.Json;
using NLog;
using ProfileSync;
using DorlaTor.Core;
using DorlaTor.Core.Connectivity;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Security;
using DorlaTor.Core.SwgAlwaysOn;
using DorlaTor.Core.VpnCore;
using DorlaTor.Core.VpnCore.VpnConnection;
using DorlaTor.Core.VpnCore.VpnConnection.Types;
using DorlaTor.Core.WebApiForSmb.AppSync;
using DorlaTor.Core.WebApiInterface;
using SdpBundles;
using sdpv2.api.constants;
using sdpv2.api.model.events;
using Sessions.Notifications;
using SwgAgent;
using Telemetry.Parsing;
using UserProfileHost;
using VpnService;
using ErrorTypes = sdpv2.api.constants.ErrorTypes;
using EventModel = sdpv2.api.model.event_ids;
using SdpV2_DpcStateOnUpdateMessage = sdpv2.api.model.SdpV2_DpcStateOnUpdateMessage;

namespace SdpV2Integration
{
    /// <summary>
    /// Holds no mutable state beyond the handler table filled once in the constructor, so all
    /// behaviour per push is driven by the message and the injected collaborators.
    /// </summary>
    public class SdpV2EventHandler
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private readonly SwgManager swgManager;
        private readonly IChannelManager channelManager;
        /// <summary>
        /// Maps an SDPv2 event id to the handler that takes the raw message string; filled once by
        /// RegisterEventHandlers and only read afterwards by OnChannelMessage.
        /// </summary>
        private readonly Dictionary<Guid, Action<string>> eventHandlers;
        private readonly GlobalConfigManager globalConfigManager;
        private IHolder<ISvcToUiCallbacks> GetUiCallbacksHolder() => uiCallbacksHolder;
        /// <summary>
        /// Returns null when the holder itself is null; every caller uses ?. so a missing UI
        /// callback silently skips the notification.
        /// </summary>
        public ISvcToUiCallbacks GetUiCallbacks() => GetUiCallbacksHolder()?.GetValue();

        private readonly ISdpBundleControl sdpBundleControl;
        /// <summary>
        /// TypeNameHandling.None means any $type property in a pushed payload is ignored and never
        /// used to pick the concrete type to create.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings() { TypeNameHandling = TypeNameHandling.None };
        private readonly IDeviceContextState deviceState;
        private readonly DorlaTor.Core.Ipc.Service.IServiceConfigSvc serviceConfigSvc;
        private readonly UserProfileManager userProfileManager;
        private readonly UserProfileService userProfileService;
        private readonly TrustedNetworkMonitor trustedNetworkMonitor;
        private readonly DorlaTor.Core.Configuration.ConfigurationManager configurationManager;
        private readonly EventReporterBase eventReporter;
        private readonly IVpnServiceHost vpnServiceHost;
        private readonly ISessionNotifier sessionNotifier;
        private readonly IConnectionDecisionEvaluator connectionDecisionEvaluator;
        private readonly ChinaConnectivityManager chinaConnectivityManager;
        private readonly ChinaLicenseState chinaLicenseState;
        private readonly IHolder<ISvcToUiCallbacks> uiCallbacksHolder;
        public SdpV2EventHandler(
            IChannelManager channelManager,
            SwgManager swgManager,
            GlobalConfigManager globalConfigManager,
            IDeviceContextState deviceState,
            DorlaTor.Core.Ipc.Service.IServiceConfigSvc serviceConfigSvc,
            IHolder<ISvcToUiCallbacks> uiCallbacksHolder,
            UserProfileManager userProfileManager,
            UserProfileService userProfileService,
            TrustedNetworkMonitor trustedNetworkMonitor,
            DorlaTor.Core.Configuration.ConfigurationManager configurationManager,
            EventReporterBase eventReporter,
            IVpnServiceHost vpnServiceHost,
            ISessionNotifier sessionNotifier,
            ISdpBundleControl sdpBundleControl,
            IConnectionDecisionEvaluator connectionDecisionEvaluator = null,
            ChinaConnectivityManager chinaConnectivityManager = null,
            ChinaLicenseState chinaLicenseState = null)
        {
            // The table must exist before RegisterEventHandlers runs, because that method adds
            // into it.
            eventHandlers = new Dictionary<Guid, Action<string>>();
            // The three optional collaborators may be null; China-license detection, China restart
            // reporting and profile provider readiness updates are skipped when they are.
            this.connectionDecisionEvaluator = connectionDecisionEvaluator;
            this.chinaConnectivityManager = chinaConnectivityManager;
            this.chinaLicenseState = chinaLicenseState;
            this.swgManager = swgManager;
            this.channelManager = channelManager;
            this.channelManager.AddChannelEventListener(OnChannelMessage);
            RegisterEventHandlers();
            this.configurationManager = configurationManager;
            this.globalConfigManager = globalConfigManager;
            this.sdpBundleControl = sdpBundleControl;
            this.deviceState = deviceState;
            this.serviceConfigSvc = serviceConfigSvc;
            this.uiCallbacksHolder = uiCallbacksHolder;
            this.userProfileManager = userProfileManager;
            this.userProfileService = userProfileService;
            this.trustedNetworkMonitor = trustedNetworkMonitor;
            this.eventReporter = eventReporter;
            this.vpnServiceHost = vpnServiceHost;
            this.sessionNotifier = sessionNotifier;
        }
        /// <summary>
        /// Registers six event ids; Dictionary.Add throws ArgumentException if the same id is added
        /// twice, so each id can map to only one handler.
        /// </summary>
        private void RegisterEventHandlers()
        {
            eventHandlers.Add(EventModel.EVENT_ID_SDPV2_SWG_ON_UPDATE, HandleSwgUpdate);
            eventHandlers.Add(EventModel.EVENT_ID_SDPV2_GLOBAL_CONFIG_ON_UPDATE, HandleGlobalConfigUpdate);
            eventHandlers.Add(EventModel.EVENT_ID_SDPV2_DEVICE_SETTINGS_ON_UPDATE, HandleAppSettingsUpdate);
            eventHandlers.Add(EventModel.EVENT_ID_SDPV2_STATE_CHANGED, HandleStateChanged);
            eventHandlers.Add(EventModel.EVENT_ID_SDPV2_BI_EVENT, HandleBiEvent);
            eventHandlers.Add(EventModel.EVENT_ID_SDPV2_DPC_STATE_ON_UPDATE, HandleDpcStateUpdate);
        }
        /// <summary>
        /// Forwards the enabled flag and bundle to the bundle control. An enabled push must carry a
        /// JSON object bundle, while a disabled push is forwarded with whatever bundle it has,
        /// including null.
        /// </summary>
        private void HandleDpcStateUpdate(string message)
        {
            Log.Debug("[SDPv2] Received DpcState_OnUpdate push");

            if (!TryParseDpcStateMessage(message, out var dpcStateMessage))
            {
                Log.Debug("[SDPv2] Ignoring DpcState_OnUpdate push - failed to parse message");
                return;
            }

            var enabled = dpcStateMessage.Message.Status.Enabled;
            // Example: enabled true with dpc_bundle null or a JSON array logs an error and returns
            // without touching the bundle control; enabled false with a null bundle passes the
            // check and is forwarded.
            if (enabled && !(dpcStateMessage.Message.DpcBundle is Newtonsoft.Json.Linq.JObject))
            {
                Log.Error("[SDPv2] DpcState_OnUpdate is enabled but dpc_bundle is missing or not an object");
                return;
            }

            sdpBundleControl.UpdateSdpV2Bundle(enabled, dpcStateMessage.Message.DpcBundle);
        }

        /// <summary>
        /// Returns false on a deserialization exception or when Message or Status is missing;
        /// callers use the out value only when true is returned, since on a missing status it may
        /// hold a partly filled object.
        /// </summary>
        private bool TryParseDpcStateMessage(string message, out SdpV2_DpcStateOnUpdateMessage dpcStateMessage)
        {
            dpcStateMessage = null;
            try
            {
                dpcStateMessage = JsonConvert.DeserializeObject<SdpV2_DpcStateOnUpdateMessage>(message, JsonSettings);
            }
            catch (Exception e)
            {
                // Only the exception type name and stack trace are logged, not the exception
                // message.
                Log.Error($"[SDPv2] Failed to parse DpcState_OnUpdate message ({e.GetType().Name})\n{e.StackTrace}");
                return false;
            }

            // The null-conditional chain also covers a null result from DeserializeObject, so a
            // null top-level object is rejected here rather than dereferenced later.
            if (dpcStateMessage?.Message?.Status == null)
            {
                Log.Error("[SDPv2] DpcState_OnUpdate message is missing dpc_status");
                return false;
            }

            return true;
        }
        /// <summary>
        /// Parses the payload into a ReportingEvent and reports it; any parse or report failure is
        /// logged here and not rethrown to OnChannelMessage.
        /// </summary>
        private void HandleBiEvent(string message)
        {
            try
            {
                Log.Info("[SDPv2] BI event received");

                ReportingEvent reportingEvent = BiEventParser.Parse(message);
                eventReporter.ReportEvent(reportingEvent);

            }
            catch (Exception e)
            {
                Log.Error(e, $"[SDPv2] Failed to handle BI event: {e.Message}");
            }
        }
        /// <summary>
        /// Parse failures and a missing state are logged and dropped, so the channel manager only
        /// ever receives a StateChangedEvent with a non-null state.
        /// </summary>
        private void HandleStateChanged(string message)
        {
            StateChangedEvent stateChangedEvent;
            try
            {
                stateChangedEvent = JsonConvert.DeserializeObject<StateChangedEvent>(message, JsonSettings);
            }
            catch (Exception e)
            {
                Log.Error(e, "[SDPv2] Failed to parse StateChanged message");
                return;
            }

            if (stateChangedEvent?.state == null)
            {
                Log.Error("[SDPv2] StateChanged message carries no state");
                return;
            }

            // China detection runs first, so when the license-missing error is seen the channel
            // reset and China manager notification happen before the channel manager processes the
            // same state.
            DetectChinaLicenseMissing(stateChangedEvent);
            channelManager.HandleStateChange(stateChangedEvent);
        }

        /// <summary>
        /// Acts only when a China connectivity manager was supplied and current_state equals 4 with
        /// non-null data. A matching error type resets the channel and then notifies the China
        /// manager. Any exception is logged so the caller still passes the state to the channel
        /// manager.
        /// </summary>
        private void DetectChinaLicenseMissing(StateChangedEvent stateChangedEvent)
        {
            if (chinaConnectivityManager == null)
            {
                return;
            }
            try
            {
                if (stateChangedEvent.state.current_state != 4 || stateChangedEvent.state.data == null)
                {
                    return;
                }

                var errorType = ErrorFieldReader.GetErrorType(stateChangedEvent.state.data);
                if (ErrorTypes.Parse(errorType) == ErrorType.ConfigChinaLicenseMissing)
                {
                    Log.Info("[SDPv2] CHINA_LICENSE_MISSING received; notifying China manager");
                    channelManager.ResetChannel();
                    chinaConnectivityManager.OnChinaLicenseMissing();
                }
                else
                {
                    // The error type is passed through RemoveSensitiveData before logging, and a
                    // null result is logged as "none".
                    var errorTypeForLog = LogDataSecurity.RemoveSensitiveData(errorType) ?? "none";
                    Log.Trace($"[SDPv2] Error state without China-license token (error_type={errorTypeForLog})");
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "[SDPv2] Failed to evaluate CHINA_LICENSE_MISSING detection");
            }
        }

        /// <summary>
        /// True only when SWG is enabled, a China license state exists and reports China enabled,
        /// and the environment is a China environment. Example: swgEnabled true with
        /// chinaLicenseState null gives false without checking the environment.
        /// </summary>
        internal bool ShouldReportChinaRestart(bool swgEnabled, string environment)
        {
            if (swgEnabled && (chinaLicenseState?.IsChinaEnabled ?? false))
            {
                return DorlaTor.Core.ConfigurationManager.IsChinaEnvironment(environment);
            }
            return false;
        }
        /// <summary>
        /// A null parse result throws SdpException, which OnChannelMessage catches and logs.
        /// Otherwise the Message part is re-serialized into the SDPV2Swg configuration source, the
        /// receive time is stamped, and the SWG state is updated. The UI, trusted-network and China
        /// restart steps follow.
        /// </summary>
        private void HandleSwgUpdate(string message)
        {
            var swgMessage = JsonConvert.DeserializeObject<sdpv2.api.model.SdpV2_SwgOnUpdateMessage>(message, JsonSettings);
            if (swgMessage == null)
            {
                throw new SdpException("[SDPv2] Failed to parse SWG_OnUpdate message");
            }
            var logger = Log;
            logger.Info("[SDPv2] SWG policy is " + ((swgMessage.Message?.Status?.Enabled == true) ? "enabled" : "disabled"));
            var policy = JsonConvert.SerializeObject(swgMessage.Message);
            configurationManager.UpdateConfiguration(CMConfigurationSource.SDPV2Swg, policy);
            DorlaTor.Service.ServiceSettings.Instance.SwgPolicyReceivedAtUtc = DateTime.UtcNow;
            Log.Info("[SDPv2] SwgPolicy event received and processed");
            swgManager.UpdateSwgState(swgMessage.Message.Status.Enabled, swgMessage.UserId, swgMessage.TenantId, deviceState.InstallationId);

            // The UI is told deviceState.IsSwgEnabled, read after UpdateSwgState, rather than the
            // flag from the message.
            GetUiCallbacks()?.OnSwgEnabledChanged(new DorlaTor.Core.Ipc.Model.SwgStateAndError()
            {
                Enabled = deviceState.IsSwgEnabled,
                IsError = false,
            });

            // Re-evaluate trusted network at time of SWG state update
            if (vpnServiceHost.CurrentConnectionState == VPNConnectionState.Disconnected &&
                NetworkPolicyChecks.PolicyChecks.IsAlwaysOnDisabledForSession(deviceState, userProfileManager?.GetCurrentUserProfile()))
            {
                Log.Info("[SDPv2] Standalone TN active: re-evaluating trusted network after SWG state update");
                // Fire-and-forget: the recheck runs off the channel thread and its exceptions are
                // caught inside the task, so they neither reach OnChannelMessage nor go
                // unobserved.
                Task.Run(() =>
                {
                    try
                    {
                        trustedNetworkMonitor.RecheckNetworkEnvironment();
                    }
                    catch (Exception e)
                    {
                        Log.Error(e, "[SDPv2] Standalone TN recheck failed after SWG state update");
                    }
                });
            }

            // Report a FireFly restart for China clients when SWG gets enabled.
            if (ShouldReportChinaRestart(swgMessage.Message.Status.Enabled, DorlaTor.Core.ConfigurationManager.SnapshotEnvironment()))
            {
                eventReporter.ReportEvent(DorlaTor.Core.EventReporters.ReportingEventV2.BuildChinaFireflyRestartedEvent(DateTime.UtcNow, "swg-push"));
            }
        }

        /// <summary>
        /// Writes the pushed settings to the SDPV2UserProfile source, then applies the settings
        /// read back from the UserProfile source. An empty readback throws before any background
        /// work starts.
        /// </summary>
        public void HandleAppSettingsUpdate(string message)
        {
            Log.Trace("[SDPv2]: deserialize app settings");
            var mergedAppSettings = JsonHelper.DeserializeAndVerify<sdpv2.api.model.SdpV2Message<AppSettings>>(message).Message;
            var appSettingsToPersist = JsonConvert.SerializeObject(mergedAppSettings);
            configurationManager.UpdateConfiguration(CMConfigurationSource.SDPV2UserProfile, appSettingsToPersist);

            // The settings applied below come from this UserProfile readback, not from the pushed
            // payload directly.
            appSettingsToPersist = configurationManager.GetConfiguration(CMConfigurationSource.UserProfile);
            if (string.IsNullOrEmpty(appSettingsToPersist))
            {
                throw new Exception("[SDPv2] Failed to get user profile configuration from configuration manager");
            }
            mergedAppSettings = JsonHelper.DeserializeAndVerify<AppSettings>(appSettingsToPersist);
            // Not awaited, so the handler returns before settings are applied and exceptions
            // inside the task are not caught by OnChannelMessage.
            Task.Run(async () =>
            {
                Log.Trace("[SDPv2]: update settings");

                // profileManager is the same reference as userProfileManager; ApplySettingsAsync
                // receives it twice.
                var profileManager = userProfileManager;

                void updateSettings()
                {
                    userProfileManager.ApplyPlatformSettings(mergedAppSettings);
                }
                connectionDecisionEvaluator?.UpdateProviderState("profile", ProviderReadiness.Applying);
                try
                {
                    await Task.Run(updateSettings);
                    await userProfileService?.ApplySettingsAsync(profileManager, userProfileManager);
                    // Standalone TN decisions can only be made when data is available
                    // either in prior session that has been stored in the file system
                    // or after we receive sdp v2.0 and have Application settings
                    // thus, in this part we are certain we have all required data to evaluate TN
                    var anyTnState = userProfileManager.GetCurrentUserProfile().TrustedWebServers.Any();

                    // The monitor gets the profile's trusted web servers when the list has any
                    // entries or the device is already on a trusted network. Example: an empty
                    // list while connected to a trusted network still calls SetTrustedWebServers
                    // with the empty list.
                    if (anyTnState ||
                        trustedNetworkMonitor.IsConnectedToTrustedNetwork())
                    {
                        trustedNetworkMonitor.SetTrustedWebServers(userProfileManager.GetCurrentUserProfile().TrustedWebServers);

                        // check require tn
                        if (vpnServiceHost.CurrentConnectionState == VPNConnectionState.Disconnected)
                        {
                            // The network environment is rechecked only while the VPN is
                            // disconnected.
                            trustedNetworkMonitor.RecheckNetworkEnvironment();
                        }

                    }
                }
                finally
                {
                    // Runs in finally so the profile provider returns to Ready even when applying
                    // settings throws.
                    connectionDecisionEvaluator?.UpdateProviderState("profile", ProviderReadiness.Ready);
                }
            });
        }
        /// <summary>
        /// Same write-then-read pattern as app settings: the pushed Message goes into SDPV2Global
        /// and the Global source is read back. The readback is deserialized into two types,
        /// SdpAppConfig and GlobalConfig, which feed WebApi statics, the global config manager,
        /// session timeout and service runtime settings.
        /// </summary>
        private void HandleGlobalConfigUpdate(string message)
        {
            var globalConfigMessage = JsonConvert.DeserializeObject<sdpv2.api.model.SdpV2_GlobalConfigOnUpdateMessage>(message, JsonSettings);
            if (globalConfigMessage == null)
            {
                throw new SdpException("[SDPv2] Failed to parse GlobalConfig_OnUpdate message");
            }

            string configuration = JsonConvert.SerializeObject(globalConfigMessage.Message);
            configurationManager.UpdateConfiguration(CMConfigurationSource.SDPV2Global, configuration);

            configuration = configurationManager.GetConfiguration(CMConfigurationSource.Global);
            if (string.IsNullOrEmpty(configuration))
            {
                throw new Exception("[SDPv2] Failed to get global configuration from configuration manager");
            }
            var appConfig = JsonHelper.DeserializeAndVerify<DorlaTor.Core.Sdp.SdpAppConfig>(configuration);
            // WebApi.AppConfig is static, so this replaces the app config seen everywhere in the
            // process.
            WebApi.AppConfig = appConfig;
            var swgGlobalConfig = JsonHelper.DeserializeAndVerify<GlobalConfig>(configuration);
            Log.Info("[SDPv2] GlobalConfig event received and processed");
            globalConfigManager.OnGlobalConfigReceived(swgGlobalConfig);
            globalConfigManager.SaveUninstallKeyConfig(deviceState.UserSid);
            WebApi.AgentConfigEndpointUrl = swgGlobalConfig.AgentConfigEndpointUrl;
            WebApi.AgentConfigCheckInterval = swgGlobalConfig.AgentConfigCheckInterval;
            // The session timeout is set from the same AgentConfigCheckInterval value stored on
            // WebApi above.
            sessionNotifier.SetSessionTimeout(swgGlobalConfig.AgentConfigCheckInterval);
            deviceState.SetDefaultRotationInterval();

            // Blank resolvers are dropped. Example: primary set and secondary "" gives a
            // one-element array; both blank gives an empty array.
            serviceConfigSvc.SetRuntimeSettings(new DorlaTor.Core.Ipc.Service.ServiceRuntimeSettings
            {
                NetworkDomainNameResolvers = new[]
                {
                    WebApi.AppConfig.PrimaryNetworkIpResolver,
                    WebApi.AppConfig.SecondaryNetworkIpResolver
                }.Where(str => !string.IsNullOrWhiteSpace(str)).ToArray(),
                OpenVpnConfigTemplate = WebApi.AppConfig.OpenVpnConfigTemplate
            });

            // WebApi.AppConfig is the same object as appConfig, so a non-empty override changes
            // LatestVersion on the instance the UI receives at the end.
            if (!string.IsNullOrEmpty(Troubleshooting.OverrideLatestVersion()))
            {
                ((DorlaTor.Core.Sdp.SdpAppConfig)WebApi.AppConfig).LatestVersion = Troubleshooting.OverrideLatestVersion();
            }

            GetUiCallbacks()?.OnAppConfigReceived(appConfig);
        }

        /// <summary>
        /// Looks up the handler by ChannelId and passes args.ChannelName as the message; unknown
        /// ids are logged at trace level and dropped. Exceptions thrown synchronously by a handler,
        /// including SdpException, are logged here with the payload and not rethrown to the channel
        /// manager.
        /// </summary>
        private void OnChannelMessage(object sender, ChannelInfoEventArgs args)
        {
            try
            {
                if (!eventHandlers.TryGetValue(args.ChannelId, out var handler))
                {
                    Log.Trace($"[SDPv2] No event handler registered for {args.ChannelId}, Data: {args.ChannelName}");
                    return;
                }

                handler(args.ChannelName);
            }
            catch (Exception e)
            {
                Log.Error(e, $"Failed to handle sdpv2 message. Event Data: {args.ChannelName}");
            }
        }
    }
}
