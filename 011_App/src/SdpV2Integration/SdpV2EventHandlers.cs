/*
 * Routes messages from an SDP message bus to handlers chosen by the event's GUID. The constructor
 * subscribes HandleMessage to the bus and fills the GUID-to-handler table. The SWG,
 * device-settings and global-config handlers share one pattern: they write the incoming payload to
 * the config store under a "FromSdp" source, read the resulting config back under a different
 * source, and apply it to connectors, managers, WebApi statics and UI callbacks. HandleMessage
 * catches and logs any exception a handler throws, so failures never reach the bus.
 * Device-settings work continues on a background task after its handler returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ConfigManagerApi.Constants;
using Telemetry.Parsing;
using Newtonsoft.Json;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Misc;
using DorlaTor.Core.SwgAlwaysOn;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.WebApiForSmb.AppSync;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Core.Vpn;
using sdpv2.api.model;
using DorlaTor.Core.Connectivity;

namespace SdpV2Integration
{
    public class SdpV2EventHandlers
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly SdpMessageBus sdpTransport_;
        private readonly SwgStateUpdater swgConnector_;
        /// <summary>
        /// Maps each event GUID to a handler that takes the raw event data string.
        /// RegisterEventHandlers fills it during construction, and HandleMessage only reads it
        /// after that.
        /// </summary>
        private readonly Dictionary<System.Guid, Action<string>> eventHandlers_;
        private readonly GlobalConfigManager globalConfigManager_;
        private readonly SwgDeviceState config_;
        private readonly IServiceConfigSvc serviceConfigSvc_;
        private readonly CallbackHolder<ISvcToUiCallbacks> uiCallbacks_;
        private readonly ProfileManager profileManager_;
        private readonly DebugReportManager debugReportManager_;
        private readonly TrustedServerManager trustedServerManager_;
        private readonly ConfigStore configStore_;
        private readonly BiEventReporter eventReporter_;
        private readonly VpnConnectionHost vpnManager_;
        private readonly RotationScheduler serviceWatchdog_;

        /// <summary>
        /// Optional, so it is null when the constructor is not given one. That is why every use
        /// goes through the null-conditional operator.
        /// </summary>
        private readonly IConnectionDecisionEvaluator decisionEvaluator_;

        private CallbackHolder<ISvcToUiCallbacks> UiCallbacks => uiCallbacks_;

        /// <summary>
        /// Returns null when the holder itself is null, so callers use ?. before invoking any UI
        /// callback.
        /// </summary>
        public ISvcToUiCallbacks GetCallbacks()
        {
            return UiCallbacks?.Get();
        }

        public SdpV2EventHandlers(SdpMessageBus sdpTransport, SwgStateUpdater swgConnector,
            GlobalConfigManager globalConfigManager, SwgDeviceState config, IServiceConfigSvc serviceConfigSvc,
            CallbackHolder<ISvcToUiCallbacks> uiCallbacks, ProfileManager profileManager,
            DebugReportManager debugReportManager, TrustedServerManager trustedServerManager,
            ConfigStore configStore, BiEventReporter eventReporter, VpnConnectionHost vpnManager,
            RotationScheduler serviceWatchdog,
            IConnectionDecisionEvaluator? decisionEvaluator = null)
        {
            eventHandlers_ = new Dictionary<Guid, Action<string>>();
            decisionEvaluator_ = decisionEvaluator;
            sdpTransport_ = sdpTransport;
            swgConnector_ = swgConnector;
            sdpTransport_.MessageReceived += HandleMessage;
            RegisterEventHandlers();
            globalConfigManager_ = globalConfigManager;
            config_ = config;
            serviceConfigSvc_ = serviceConfigSvc;
            uiCallbacks_ = uiCallbacks;
            profileManager_ = profileManager;
            debugReportManager_ = debugReportManager;
            trustedServerManager_ = trustedServerManager;
            configStore_ = configStore;
            eventReporter_ = eventReporter;
            vpnManager_ = vpnManager;
            serviceWatchdog_ = serviceWatchdog;
        }

        private void RegisterEventHandlers()
        {
            // Dictionary.Add throws on a duplicate key. Each event id must therefore be distinct,
            // or construction fails.
            eventHandlers_.Add(event_ids.EVENT_ID_SDPV2_SWG_ON_UPDATE, HandleSdpV2_SwgOnUpdate);
            eventHandlers_.Add(event_ids.EVENT_ID_SDPV2_GLOBAL_CONFIG_ON_UPDATE, HandleSdpV2_GlobalConfigOnUpdate);
            eventHandlers_.Add(event_ids.EVENT_ID_SDPV2_DEVICE_SETTINGS_ON_UPDATE,
                OnDeviceSettingsUpdate);
            eventHandlers_.Add(event_ids.EVENT_ID_SDPV2_STATE_CHANGED, HandleSdpV2_StateChanged);
            eventHandlers_.Add(event_ids.EVENT_ID_SDPV2_BI_EVENT, HandleSdpV2_BiEvent);
        }

        private void HandleSdpV2_BiEvent(string eventData)
        {
            try
            {
                Logger.Info("[SDPv2] BI event received");

                // Any mapping or reporting failure is logged and swallowed here. A BI event
                // therefore never raises an exception into HandleMessage.
                ReportingEvent reportingEvent = Sdpv2BiEventMapper.BuildBiEvent(eventData);

                eventReporter_.report(reportingEvent);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[SDPv2] Failed to handle BI event: " + ex.Message);
            }
        }

        private void HandleSdpV2_StateChanged(string eventData)
        {
            // The raw event data is passed to the transport unparsed.
            sdpTransport_.ChangeMessageConnectionState(eventData);
        }

        private void HandleSdpV2_SwgOnUpdate(string eventData)
        {
            // A null result, for example from a JSON null literal, is turned into an
            // EnvelopeException. HandleMessage then logs it.
            var swgOnUpdateMessage = JsonConvert.DeserializeObject<SdpV2_SwgOnUpdateMessage>(eventData);
            if (swgOnUpdateMessage == null)
            {
                throw new EnvelopeException("[SDPv2] Failed to parse SWG_OnUpdate message");
            }

            // A missing SwgPolicy becomes an empty string, which is still written to the store.
            // Only the value read back below must be non-empty.
            string swgPolicyString = swgOnUpdateMessage.Message.SwgPolicy != null
                ? JsonConvert.SerializeObject(swgOnUpdateMessage.Message.SwgPolicy)
                : string.Empty;

            var configString = swgPolicyString;
            configStore_.UpdateConfig(CMConfigurationSource.SwgConfigFromSdp, configString);

            // Get the updated config from configuration manager
            configString = configStore_.ReadConfig(CMConfigurationSource.SwgConfig);
            // The value is read from the SwgConfig source, not the SwgConfigFromSdp source just
            // written. The SWG connector therefore receives the store's resulting configuration
            // rather than the raw policy.
            if (string.IsNullOrEmpty(configString))
            {
                throw new Exception("[SDPv2] Failed to get SWG configuration from configuration manager");
            }

            Logger.Info("[SDPv2] SwgPolicy event received and processed");

            // Passes the incoming enabled flag, user, tenant, installation id and the config read
            // back from the store.
            swgConnector_.enableSwgWithSdnEnableFlag(
                swgOnUpdateMessage.Message.Status.Enabled,
                swgOnUpdateMessage.UserId,
                swgOnUpdateMessage.TenantId, config_.InstallationId, configString);
            // The UI is told config_.IsSwgEnabled as read after the connector call, not the flag
            // from the message.
            GetCallbacks()?.OnSwgEnabledChanged(new SwgStateAndError { Enabled = config_.IsSwgEnabled, IsError = false });
        }

        public void OnDeviceSettingsUpdate(string eventData)
        {
            Logger.Trace("[SDPv2]: deserialize app settings");
            // Parses and verifies the whole envelope, then re-serializes only its Message part.
            // The store receives the settings without the envelope fields.
            var deserializeAppSettings = JsonConvert.SerializeObject(JsonHelper
                .DeserializeAndVerify<SdpV2Message<DorlaTor.Core.WebApiForSmb.AppSync.AppSettings>>(eventData)
                .Message);

            configStore_.UpdateConfig(CMConfigurationSource.UserConfigFromSdp, deserializeAppSettings);

            // Get the updated user profile from configuration manager after merge
            var userProfileConfigString = configStore_.ReadConfig(CMConfigurationSource.UserConfig);
            if (string.IsNullOrEmpty(userProfileConfigString))
            {
                throw new Exception("[SDPv2] Failed to get user profile configuration from configuration manager");
            }

            // The merged settings are parsed before the background task starts. A parse failure
            // therefore throws inside HandleMessage and is logged there.
            var mergedAppSettings =
                JsonHelper.DeserializeAndVerify<DorlaTor.Core.WebApiForSmb.AppSync.AppSettings>(
                    userProfileConfigString);

            // Not awaited, so the handler returns before the profile is updated. Exceptions from
            // this task are not seen by HandleMessage.
            Task.Run(async () => {
                Logger.Trace("[SDPv2]: update settings");
                var currentProfile = profileManager_;

                // Marks the "profile" provider as updating for the decision evaluator. The finally
                // block sets it back to Ready even if the update throws.
                decisionEvaluator_?.UpdateProviderState("profile", ProviderReadiness.Updating);

                try
                {
                    await Task.Run(async () => {
                        profileManager_.UpdateProfile(mergedAppSettings);
                    });
                    await debugReportManager_?.UpdateOutputOptions(currentProfile, profileManager_);

                    // This step runs when the new settings list trusted servers or a redirection
                    // already exists. For example, if the list is emptied while a redirection
                    // remains, SetTrustedIpsForPreLogin still runs, now with an empty list.
                    if (profileManager_.GetAppSettings().TrustedWebServers.Any() ||
                        trustedServerManager_.HasAnyRedirection())
                    {
                        trustedServerManager_.SetTrustedIpsForPreLogin(profileManager_.GetAppSettings().TrustedWebServers);
                        // Trusted IPs are logged in only while the VPN connection is Disconnected.
                        if (vpnManager_.CurrentConnectionState == DorlaTor.Core.Vpn.VPNConnectionState.Disconnected)
                            trustedServerManager_.LoginTrustedIps();
                    }
                }
                finally
                {
                    decisionEvaluator_?.UpdateProviderState("profile", ProviderReadiness.Ready);
                }
            });
        }

        private void HandleSdpV2_GlobalConfigOnUpdate(string eventData)
        {
            var globalConfigOnUpdateMessage = JsonConvert.DeserializeObject<SdpV2_GlobalConfigOnUpdateMessage>(eventData);
            if (globalConfigOnUpdateMessage == null)
            {
                // A null parse result is turned into an EnvelopeException, which HandleMessage
                // logs.
                throw new EnvelopeException("[SDPv2] Failed to parse GlobalConfig_OnUpdate message");
            }

            // The whole Message is stored under DiagnosticConfigFromSdp, and the resulting config
            // is read back from DiagnosticConfig.
            string diagnosticsConfigString = JsonConvert.SerializeObject(globalConfigOnUpdateMessage.Message);
            configStore_.UpdateConfig(CMConfigurationSource.DiagnosticConfigFromSdp, diagnosticsConfigString);
            diagnosticsConfigString =
                configStore_.ReadConfig(CMConfigurationSource.DiagnosticConfig);
            if (string.IsNullOrEmpty(diagnosticsConfigString))
            {
                throw new Exception("[SDPv2] Failed to get global configuration from configuration manager");
            }

            // The same JSON read back from the store is deserialized twice: as SdpAppConfig for
            // WebApi, and below as GlobalConfig for the saved configuration.
            var appConfig = JsonHelper.DeserializeAndVerify<SdpAppConfig>(diagnosticsConfigString);

            // Update WebApi
            WebApi.AppConfig = appConfig;

            // Map appConfig to GlobalConfig
            var sdpGlobalConfig = JsonHelper.DeserializeAndVerify<GlobalConfig>(diagnosticsConfigString);

            Logger.Info("[SDPv2] GlobalConfig event received and processed");

            // The global config is saved under the current user's SID.
            globalConfigManager_.SaveConfig(config_.UserSid, sdpGlobalConfig);

            WebApi.AgentConfigEndpointUrl = sdpGlobalConfig.AgentConfigEndpointUrl;
            WebApi.AgentConfigCheckInterval = sdpGlobalConfig.AgentConfigCheckInterval;

            // The watchdog timer takes the new check interval, then the device state resets its
            // rotation interval to the default.
            serviceWatchdog_.UpdateTimerInterval(sdpGlobalConfig.AgentConfigCheckInterval);
            config_.SetDefaultRotationInterval();

            // The resolver list keeps only non-blank entries. For example, primary "a" and
            // secondary "" give ["a"], and two blanks give an empty array.
            serviceConfigSvc_.SetRuntimeSettings(new ServiceRuntimeSettings
            {
                NetworkDomainNameResolvers = new[]
                    { WebApi.AppConfig.PrimaryNetworkIpResolver, WebApi.AppConfig.SecondaryNetworkIpResolver }
                    .Where(str => !string.IsNullOrWhiteSpace(str)).ToArray(),
                OpenVpnConfigTemplate = WebApi.AppConfig.OpenVpnConfigTemplate
            });

            // When the troubleshooting override returns a non-empty value, it replaces
            // LatestVersion on WebApi.AppConfig. OverrideLatestVersion is called once for the
            // check and once for the value.
            if (!string.IsNullOrEmpty(Troubleshooting.OverrideLatestVersion()))
            {
                ((SdpAppConfig)WebApi.AppConfig).LatestVersion = Troubleshooting.OverrideLatestVersion();
            }

            // Push the app config to UI
            GetCallbacks()?.OnAppConfigReceived(appConfig);
        }

        private void HandleMessage(object? sender, SdpEventArgs @event)
        {
            try
            {
                // An unregistered GUID is logged at trace level together with its data, and the
                // message is ignored.
                if (!eventHandlers_.TryGetValue(@event.Guid, out var eventHandler))
                {
                    Logger.Trace($"[SDPv2] No event handler registered for {@event.Guid}, Data: {@event.Data}");
                    return;
                }

                // Handlers run synchronously on the bus's calling thread. Any exception they throw
                // is logged with the event data and not rethrown.
                eventHandler.Invoke(@event.Data);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Failed to handle sdpv2 message. Event Data: {@event.Data}");
            }
        }
    }
}
