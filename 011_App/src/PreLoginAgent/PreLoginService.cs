/*
 * Manages the pre-logon access provider for the agent by keeping its DLL installed or removed and
 * by running the pre-login start sequence on request. A configuration property and a feature flag
 * each report a boolean through callbacks; both values are kept under one lock, and the provider
 * is installed only while both are true. An IPC server built in the constructor delivers incoming
 * messages to HandleServerMessage, where a Start message triggers StartAsync. StartAsync gathers
 * the tenant id, two base URLs and the environment, then starts the state machine. Messages the
 * state machine emits come back through HandleSendMessage, which wraps them in IPC envelopes
 * numbered from a shared counter and broadcasts them.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NLog;
using agent_plap_helper.plap_installer;
using PlapIpcMessages;
using PlapEvents;
using DorlaTor.Core;
using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.Core.Security;
using DorlaTor.Core.SwgAlwaysOn;
using DorlaTor.Service.PreLogonAccess.IPC.api.model;
using DeviceState;
using PreLogonStateMachine;
using TenantInfoManagement;
using ConfigurationManager = DorlaTor.Core.ConfigurationManager;

namespace PreLoginAgent
{
    /// <summary>
    /// Install and uninstall members are static and can run without an instance, for example from
    /// setup code; the instance members handle IPC traffic and configuration callbacks.
    /// </summary>
    internal class PreLoginService
    {
        //Services Logger
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        
        //Takes current dlls path and adds the "agent_plap.dll" file at the end
        private static string PlapDllPath
        {
            get
            {
                // Resolved on every read, so the provider DLL is expected in the same directory as
                // the running executable.
                return Path.Combine(DorlaTorProcess.ExeDir, "agent_plap.dll");
            }
        }

        /// <summary>
        /// Gives the second and third tenant id sources that GetTenantId falls back to.
        /// </summary>
        private readonly IDeviceContextState _deviceContextState;
        /// <summary>
        /// Receives the values gathered by StartAsync and sends its outgoing messages back through
        /// HandleSendMessage.
        /// </summary>
        private readonly PreLoginStateMachine _preLoginStateMachine;
        private readonly TenantInfoManager _tenantInfoManager;
        /// <summary>
        /// Owns the IPC server; it raises OnServerMessage for incoming traffic and carries the
        /// broadcasts made in HandleSendMessage.
        /// </summary>
        private readonly PlapEventsManager _plapEventsManager;

        /// <summary>
        /// Makes the two configuration callbacks run one at a time, so one callback cannot change a
        /// flag while the other is partway through an install or uninstall.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Last value from the PreLoginTunnelEnabled subscription; it is written only inside _lock.
        /// </summary>
        private bool _preLoginTunnelEnabled;
        /// <summary>
        /// Last value from the feature flag subscription; it is written only inside _lock.
        /// </summary>
        private bool _preLoginFeatureFlagEnabled;
        /// <summary>
        /// Counter used for outgoing IPC message ids; it starts at 0 and is post-incremented, so
        /// the first broadcast carries Id 0 and the next carries Id 1.
        /// </summary>
        private int _messageId;

        private readonly string _servicePipeName = "plap_service";
        private readonly string _agentPipeName = "plap_agent";
        private readonly string _originalTenantIdKey = "OriginialTenantId";

        /// <summary>
        /// Checks all four arguments before assigning anything, so a null argument throws before
        /// any handler or subscription is registered; globalConfigManager is only used to subscribe
        /// and is not kept.
        /// </summary>
        public PreLoginService(
            IDeviceContextState           deviceContextState,
            PreLoginStateMachine          preLoginStateMachine,
            TenantInfoManager             tenantInfoManager,
            GlobalConfigManager               globalConfigManager)
        {
            Logger.Trace("[PLAP] PreLoginSvc constructor started");
            
            // Constructor initialization log
            Logger.Info("Initializing PreLoginSvc...");

            // Trace parameter validation
            Logger.Trace("[PLAP] Validating constructor parameters");
            if (deviceContextState == null)
            {
                Logger.Error("[PLAP] ServiceContext is null in constructor");
                throw new ArgumentNullException("serviceContext");
            }

            if (preLoginStateMachine == null)
            {
                Logger.Error("[PLAP] PreLoginStateMachine is null in constructor");
                throw new ArgumentNullException("preLoginStateMachine");
            }

            if (tenantInfoManager == null)
            {
                Logger.Error("[PLAP] TenantTokenHandler is null in constructor");
                throw new ArgumentNullException("tenantTokenHandler");
            }

            if (globalConfigManager == null)
            {
                Logger.Error("[PLAP] GlobalConfigManager is null in constructor");
                throw new ArgumentNullException("globalConfigManager");
            }
            
            Logger.Trace("[PLAP] All constructor parameters validated successfully");

            // Trace assignment operations
            Logger.Trace("[PLAP] Assigning service context and handlers");
            this._deviceContextState  = deviceContextState;
            this._preLoginStateMachine = preLoginStateMachine;
            this._tenantInfoManager = tenantInfoManager;
            
            Logger.Trace("[PLAP] Creating PlapEventsManager with pipes: SVC='plap_ipc_server', DLL='plap_ipc_client'");
            // The events manager wraps a named-pipe IPC server created here, so the server lives
            // as long as this service instance.
            this._plapEventsManager = new PlapEventsManager(new DorlaTor.Core.NamedPipesIpc.IpcServer("plap_ipc_server", null, new MicrosoftSignedProcessVerifier()));
            
            // Trace event handler registration
            Logger.Trace("[PLAP] Attaching event handlers");
            // Incoming IPC messages arrive here; only Start messages lead to any further action.
            this._plapEventsManager.OnServerMessage += new EventHandler<MessageEventArgs>(this.HandleServerMessage);
            // Messages the state machine produces are routed to HandleSendMessage, which turns
            // them into IPC broadcasts.
            this._preLoginStateMachine.AddMessageHandler(new EventHandler<PlapIpcMessage>(this.HandleSendMessage));

            // Trace GlobalConfig property subscription
            Logger.Trace($"[PLAP] Subscribing to GlobalConfig property: 'PreLoginTunnelEnabled'");
            // Property changes reach OnPreLoginTunnelEnabledChanged, which stores the value and
            // re-evaluates the installation.
            globalConfigManager.SubscribeToProperty((GlobalConfig cfg) => cfg.PreLoginTunnelEnabled, this.OnPreLoginTunnelEnabledChanged);

            // Trace feature flag subscription
            Logger.Trace($"[PLAP] Subscribing to feature flag: '{"ffKey.agent.prelogin.tunnel"}'");
            // Flag changes reach OnPreLoginFeatureFlagChanged, which does the same for the second
            // input to EvaluatePlapInstallation.
            globalConfigManager.SubscribeToFeatureFlag("ffKey.agent.prelogin.tunnel", this.OnPreLoginFeatureFlagChanged);

            // Constructor completion log
            Logger.Info("PreLoginSvc initialized successfully.");
            Logger.Trace("[PLAP] PreLoginSvc constructor completed");
        }

        /// <summary>
        /// May return null or empty when the setting is absent; StartAsync treats null, empty and
        /// whitespace values as a reason to stop.
        /// </summary>
        private static string GetAuthBaseUrl()
        {
            Logger.Trace("[PLAP] Getting Auth Base URL from configuration");
            string authBaseUrl = ConfigurationManager.AppSettings["WebApi.Auth"];
            Logger.Info("Auth Base URL: " + authBaseUrl);
            Logger.Trace($"[PLAP] Auth Base URL retrieved: '{authBaseUrl ?? "NULL"}'");
            return authBaseUrl;
        }

        /// <summary>
        /// Same contract as GetAuthBaseUrl, but for the host setting.
        /// </summary>
        private static string GetHostBaseUrl()
        {
            Logger.Trace("[PLAP] Getting Host Base URL from configuration");
            string hostBaseUrl = ConfigurationManager.AppSettings["WebApi.Host"];
            Logger.Info("Host Base URL: " + hostBaseUrl);
            Logger.Trace($"[PLAP] Host Base URL retrieved: '{hostBaseUrl ?? "NULL"}'");
            return hostBaseUrl;
        }

        /// <summary>
        /// Tries the sources in order and returns the first one that is not null or empty, or
        /// string.Empty if none gives a value.
        /// </summary>
        private string GetTenantId()
        {
            // The ?? operator only falls through on null, so an empty string from the encrypted
            // file is not replaced by OriginalTenantId here; the IsNullOrEmpty check then moves on
            // to the stored service context state.
            string tenantId = _tenantInfoManager.GetTenantIdFromEncryptedFile() ?? _deviceContextState.OriginalTenantId;
            if (!string.IsNullOrEmpty(tenantId))
            {
                Logger.Info("[PLAP] Tenant ID extracted successfully");
                return tenantId;
            }
            
            tenantId = _deviceContextState.GetServiceContextState()?.OriginalTenantId;
            if (!string.IsNullOrEmpty(tenantId))
            {
                Logger.Info($"[PLAP] Tenant ID = {tenantId} extracted from ServiceContextState storage");
                return tenantId;
            }
            
            // Last fallback. For example, if the file gives null and both context values are
            // empty, a non-empty static workspace value becomes the tenant id.
            tenantId = DorlaTorProcess.GetStaticWorkspace();
            if (!string.IsNullOrEmpty(tenantId))
            {
                Logger.Info("[PLAP] Tenant ID extracted successfully");
                return tenantId;
            }

            Logger.Info("[PLAP] Failed to extract Tenant ID");

            return string.Empty;
        }

        /// <summary>
        /// Returns false at the first missing input without starting the state machine, and true
        /// only after the state machine's StartAsync completes. Only exceptions from that final
        /// call are caught here; failures while gathering the inputs propagate to the caller.
        /// </summary>
        public async Task<bool> StartAsync()
        {
            Logger.Info("[PLAP] StartAsync called");
            Logger.Trace("[PLAP] Beginning pre-login start sequence");

            // Step 1: Get Tenant ID
            Logger.Trace("[PLAP] Step 1: Getting Tenant ID");
            string tenantId = GetTenantId();
            // Whitespace is rejected here even though GetTenantId only filters null and empty, so
            // a tenant id of spaces stops the sequence.
            if (string.IsNullOrWhiteSpace(tenantId))
            {
                Logger.Error("[PLAP] Cannot start pre-login: tenant id missing");
                return false;
            }
            Logger.Trace($"[PLAP] Step 1 completed: Tenant ID = '{tenantId}'");

            // Step 2: Get Auth Base URL
            Logger.Trace("[PLAP] Step 2: Getting Auth Base URL");
            string authBaseUrl = GetAuthBaseUrl();
            if (string.IsNullOrWhiteSpace(authBaseUrl))
            {
                Logger.Error("[PLAP] Cannot start pre-login: auth base url missing");
                return false;
            }
            Logger.Trace($"[PLAP] Step 2 completed: Auth Base URL = '{authBaseUrl}'");

            // Step 3: Get Host Base URL
            Logger.Trace("[PLAP] Step 3: Getting Host Base URL");
            string hostBaseUrl = GetHostBaseUrl();
            if (string.IsNullOrWhiteSpace(hostBaseUrl))
            {
                Logger.Error("[PLAP] Cannot start pre-login: host base url missing");
                return false;
            }
            Logger.Trace($"[PLAP] Step 3 completed: Host Base URL = '{hostBaseUrl}'");

            // Step 4: Get Environment details
            string currentEnvironment = GetCurrentEnvironment();
            if (string.IsNullOrWhiteSpace(currentEnvironment))
            {
                Logger.Error("[PLAP] Cannot start pre-login: Current Environment missing");
                return false;
            }
            Logger.Trace($"[PLAP] Step 4 completed: Current Environment = '{currentEnvironment}'");

            // Step 5: Start PreLoginStateMachine
            Logger.Trace("[PLAP] Step 5: Starting PreLoginStateMachine");
            Logger.Info($"[PLAP] Starting state machine with: TenantId='{tenantId}', AuthUrl='{authBaseUrl}', HostUrl='{hostBaseUrl}', Environment='{currentEnvironment}'");

            // Any exception from the state machine start is logged and turned into a false result
            // rather than rethrown.
            try
            {
                await _preLoginStateMachine.StartAsync(tenantId, authBaseUrl, hostBaseUrl, currentEnvironment);

                Logger.Trace("[PLAP] Step 5 completed: PreLoginStateMachine started successfully");
                Logger.Info("[PLAP] StartAsync completed successfully");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[PLAP] Exception occurred during PreLoginStateMachine.StartAsync");
                return false;
            }
        }

        /// <summary>
        /// Installation depends only on whether the registry value exists, not on what it contains.
        /// A failed registry read counts as no installation needed, so this method does not throw
        /// for registry errors.
        /// </summary>
        public static void InstallPlapIfNeeded()
        {
            Logger.Info("[PLAP] InstallPLAPIfNeeded called");
            Logger.Trace($"[PLAP] Checking registry path: '{DorlaTorProcess.ProductRegistryPath}', value: '{"PreLoginTunnel"}'");
            
            bool installationRequired;

            try
            {
                Logger.Trace("[PLAP] Checking if registry value exists");
                installationRequired = RegistryManager.ValueExists(DorlaTorProcess.ProductRegistryPath, "PreLoginTunnel");
                Logger.Trace($"[PLAP] Registry value exists: {installationRequired}");
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "[PLAP] Failed to process registry value/s");
                Logger.Trace("[PLAP] Setting installationRequired to false due to exception");
                installationRequired = false;
            }

            Logger.Info($"[PLAP] Installation required: {installationRequired}");
            if (installationRequired)
            {
                Logger.Trace("[PLAP] Proceeding with PLAP installation");
                InstallPlap();
            }
            else
            {
                Logger.Trace("[PLAP] Skipping PLAP installation");
            }
        }

        /// <summary>
        /// Runs the uninstaller without checking the current state, so it is called even when the
        /// provider may not be installed.
        /// </summary>
        public static void UninstallPlap()
        {
            Logger.Info("[PLAP] Uninstalling PLAP: " + DorlaTorProcess.ProductName);
            Logger.Trace("[PLAP] Creating PLAPInstaller instance for uninstallation");
            PLAPInstaller pLAPInstaller = new PLAPInstaller();
            Logger.Trace("[PLAP] Calling UninstallPLAP on installer");
            pLAPInstaller.UninstallPLAP();
            Logger.Info("[PLAP] Finished uninstalling PLAP.");
            Logger.Trace("[PLAP] UninstallPLAP completed");
        }

        /// <summary>
        /// The installer's boolean result is only logged, so callers such as
        /// EvaluatePlapInstallation cannot tell whether installation succeeded.
        /// </summary>
        private static void InstallPlap()
        {
            Logger.Info("[PLAP] Installing PLAP: " + DorlaTorProcess.ProductName + ", " + PlapDllPath);
            Logger.Trace($"[PLAP] DLL Path: '{PlapDllPath}', Product Name: '{DorlaTorProcess.ProductName}'");
            
            Logger.Trace("[PLAP] Creating PLAPInstaller instance for installation");
            PLAPInstaller pLAPInstaller = new PLAPInstaller();
            Logger.Trace("[PLAP] Calling InstallPLAP on installer");
            bool isInstalled = pLAPInstaller.InstallPLAP(PlapDllPath, DorlaTorProcess.ProductName, DorlaTorProcess.GetCommonAppLogsDirectory());
            Logger.Info($"[PLAP] Installation result: {isInstalled}");
            Logger.Trace($"[PLAP] InstallPLAP completed with result: {isInstalled}");
        }

        /// <summary>
        /// The install or uninstall runs inside the lock, so a concurrent flag change waits until
        /// it finishes before being evaluated.
        /// </summary>
        private void OnPreLoginTunnelEnabledChanged(bool enabled)
        {
            Logger.Info($"[PLAP] PreLoginTunnelEnabled property changed to {enabled}");
            lock (_lock)
            {
                _preLoginTunnelEnabled = enabled;
                this.EvaluatePlapInstallation();
            }
        }

        /// <summary>
        /// Mirrors OnPreLoginTunnelEnabledChanged for the feature flag, using the same lock.
        /// </summary>
        private void OnPreLoginFeatureFlagChanged(bool enabled)
        {
            Logger.Trace($"[PLAP] Feature flag '{"ffKey.agent.prelogin.tunnel"}' changed to: {enabled}");
            lock (_lock)
            {
                _preLoginFeatureFlagEnabled = enabled;
                this.EvaluatePlapInstallation();
            }
        }

        /// <summary>
        /// Must be called with _lock held, as both callbacks do. It acts on every call, so a
        /// repeated notification with unchanged values runs the install or uninstall again.
        /// </summary>
        private void EvaluatePlapInstallation()
        {
            Logger.Trace($"[PLAP] Evaluating PLAP installation conditions: PropertyEnabled={_preLoginTunnelEnabled}, FeatureFlagEnabled={_preLoginFeatureFlagEnabled}");
            
            // Both sources must be true to keep the provider installed; it is removed when either
            // the configuration property or the feature flag is false. Both start out false, so
            // whichever callback fires first triggers an uninstall until the other value arrives.
            if (_preLoginTunnelEnabled && _preLoginFeatureFlagEnabled)
            {
                Logger.Info("[PLAP] GlobalConfig indicates PLAP should be installed");
                InstallPlap();
            }
            else
            {
                Logger.Info("[PLAP] GlobalConfig indicates PLAP should not be installed");
                UninstallPlap();
            }
        }

        /// <summary>
        /// Like the URL getters, this may return null; StartAsync rejects null, empty and
        /// whitespace values.
        /// </summary>
        private static string GetCurrentEnvironment()
        {
            Logger.Trace("[PLAP] Getting Current Environment from configuration");
            string currentEnvironment = DorlaTor.Core.ConfigurationManager.CurrentEnvironment;
            Logger.Info("Current Enviroment: " + currentEnvironment);
            Logger.Trace($"[PLAP] Current Environment retrieved: '{currentEnvironment ?? "NULL"}'");
            return currentEnvironment;
        }

        /// <summary>
        /// Accepts only MessageEventArgs whose content deserializes into a PlapIpcMessage.
        /// Deserialization failures and other exceptions in the try block are logged and not passed
        /// back to the events manager.
        /// </summary>
        private void HandleServerMessage(object sender, EventArgs eventArgs)
        {
            Logger.Trace($"[PLAP] HandleServerMessage called");
            Logger.Trace($"[PLAP] Sender: {sender?.GetType().Name ?? "NULL"}, EventArgs type: {eventArgs?.GetType().Name ?? "NULL"}");

            if (!(eventArgs is MessageEventArgs messageEventArgs))
            {
                Logger.Warn("[PLAP] Received invalid message event args.");
                Logger.Trace($"[PLAP] EventArgs is not MessageEventArgs, actual type: {eventArgs?.GetType().Name ?? "NULL"}");
                return;
            }

            IpcMessage message = messageEventArgs.Message;
            Logger.Trace($"[PLAP] Message received - Type: {message?.Type}, SubType: {message?.SubType}, Id: {message?.Id}");
            
            string content = message.Content;
            Logger.Trace($"[PLAP] Message content length: {content?.Length ?? 0}");

            try
            {
                PlapIpcMessage plapIpcMessage = JsonConvert.DeserializeObject<PlapIpcMessage>(content);
                Logger.Trace($"[PLAP] Deserialized message type: {plapIpcMessage?.MessageType}");

                // JSON content of the literal null deserializes to a null object, which is treated
                // as an invalid message.
                if (plapIpcMessage == null)
                {
                    Logger.Warn("[PLAP] Received invalid PLAP IPC message.");
                    Logger.Trace("[PLAP] Deserialized message is null");
                    return;
                }

                Logger.Trace($"[PLAP] Processing message type: {plapIpcMessage.MessageType}");
                if (plapIpcMessage.MessageType == PlapIpcMessageType.Start)
                {
                    Logger.Info("[PLAP] Received PLAP_START message.");
                    Logger.Trace("[PLAP] Calling StartAsync (fire and forget)");
                    // The returned task is not awaited, so the handler returns before the start
                    // sequence finishes and its true or false result is discarded. StartAsync
                    // catches exceptions from the state machine start itself.
                    StartAsync();
                    return;
                }

                // Any type other than Start is logged and otherwise ignored.
                Logger.Warn($"[PLAP] Unknown PLAP IPC message type '{plapIpcMessage.MessageType}'.");
                Logger.Trace($"[PLAP] Unhandled message type: {plapIpcMessage.MessageType}");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "[PLAP] Exception occurred while handling server message");
                Logger.Trace($"[PLAP] Message content that caused exception: '{content ?? "NULL"}'");
            }
        }

        /// <summary>
        /// Wraps state machine messages in IPC envelopes. StartResponse becomes a Response and
        /// Status becomes a Notification; any other type is only logged. Each envelope serializes
        /// the whole PlapIpcMessage as its content.
        /// </summary>
        private void HandleSendMessage(object sender, PlapIpcMessage plapMessage)
        {
            Logger.Trace("[PLAP] HandleSendMessage called");
            Logger.Trace($"[PLAP] Sender: {sender?.GetType().Name ?? "NULL"}, Message type: {plapMessage?.MessageType}");

            if (plapMessage == null)
            {
                Logger.Warn("[PLAP] Received null PlapIpcMessage");
                return;
            }

            try
            {
                switch (plapMessage.MessageType)
                {
                    case PlapIpcMessageType.StartResponse:
                        Logger.Info("[PLAP] Sending PLAP_START_RESPONSE message.");
                        Logger.Trace($"[PLAP] Creating callback message with ID: {_messageId}");
                        
                        IpcMessage ipcMessage = new IpcMessage
                        {
                            Type = IpcMessageType.Response,
                            SubType = Enum.GetName(PlapIpcMessageType.StartResponse)
                        };
                        // Uses the current counter value and then increments it. For example, a
                        // StartResponse followed by a Status are sent with Id 0 and Id 1.
                        ipcMessage.Id = this._messageId++;
                        // OriginalId is always 0 here, so the response does not point back to the
                        // id of the incoming Start message.
                        ipcMessage.OriginalId = 0;
                        // Identifies the sending process, which is this service.
                        ipcMessage.ClientPid = Environment.ProcessId;
                        ipcMessage.UtcTimeStamp = DateTime.UtcNow;
                        ipcMessage.Content = JsonConvert.SerializeObject(plapMessage);

                        Logger.Trace($"[PLAP] Callback message created - ID: {ipcMessage.Id}, PID: {ipcMessage.ClientPid}");
                        this._plapEventsManager.BroadcastMessage(ipcMessage);
                        Logger.Trace("[PLAP] Callback message sent successfully");
                        break;

                    case PlapIpcMessageType.Status:
                        Logger.Info("[PLAP] Sending PLAP_STATUS message.");
                        Logger.Trace($"[PLAP] Creating status message with ID: {_messageId}");
                        
                        IpcMessage statusMessage = new IpcMessage
                        {
                            Type = IpcMessageType.Notification,
                            SubType = Enum.GetName(PlapIpcMessageType.Status)
                        };
                        // Status messages share the same counter with StartResponse messages, so
                        // ids increase across both types.
                        statusMessage.Id = this._messageId++;
                        statusMessage.OriginalId = 0;
                        statusMessage.ClientPid = Environment.ProcessId;
                        statusMessage.UtcTimeStamp = DateTime.UtcNow;
                        statusMessage.Content = JsonConvert.SerializeObject(plapMessage);

                        Logger.Trace($"[PLAP] Status message created - ID: {statusMessage.Id}, PID: {statusMessage.ClientPid}");
                        this._plapEventsManager.BroadcastMessage(statusMessage);
                        Logger.Trace("[PLAP] Status message sent successfully");
                        break;
                        
                    // For unknown types the log shows the payload's runtime type name, which can
                    // help identify the sender's intent.
                    default:
                        Logger.Warn($"[PLAP] Unknown payload type '{plapMessage.MessagePayload?.GetType().Name}'.");
                        Logger.Trace($"[PLAP] Unhandled message type: {plapMessage.MessageType}, Payload type: {plapMessage.MessagePayload?.GetType().Name ?? "NULL"}");
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"[PLAP] Exception occurred while handling send message of type: {plapMessage.MessageType}");
            }
        }
    }
}
