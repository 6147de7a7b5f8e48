using System;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.Core.Security;
using DorlaTor.Core.SwgAlwaysOn;
using DorlaTor.Service.PreLogonAccess.IPC.api.model;
using System.IO;
using agent_plap_helper.plap_installer;

namespace PreLogin
{
    /// <summary>
    /// Deploys and uninstalls PLAP, and listens to and starts the PLAP flow via named pipes
    /// </summary>
    internal class PreLoginService
    {
        private static readonly NLog.Logger Log = LogManager.GetCurrentClassLogger(); // The NLog logger to use for logging

        private readonly DeviceContext serviceContext; // Contains the internal service context to use for PLAP operations
        private readonly PreLoginStateMachine preLoginStateMachine; // Contains the internal pre-login state machine that processes pre-login
        private readonly TenantTokenHandler tenantTokenHandler; // Contains tenant token information
        private readonly PlapIpcChannel plapIpcChannel; // Contains processes directed to the PLAP server and clients

        private readonly object syncLock;
        private bool propertyEnabled;
        private bool featureFlagEnabled;

        private int messageId;

        private readonly string serverPipeName;
        private readonly string clientPipeName;
        private readonly string tenantIdKey;

        /// <summary>
        /// Initializes a new instance of the PreLoginService class.
        /// </summary>
        /// <param name="serviceContext">the running service context</param>
        /// <param name="preLoginStateMachine">the prelogin state machine</param>
        /// <param name="tenantTokenHandler">Handler for tenant token operations</param>
        /// <param name="globalConfigManager">The global config manager</param>
        public PreLoginService(DeviceContext serviceContext,
            PreLoginStateMachine preLoginStateMachine,
            TenantTokenHandler tenantTokenHandler,
            GlobalConfigManager globalConfigManager)
        {
            // Initialize metadata
            syncLock = new object();
            serverPipeName = "plap_service";
            clientPipeName = "plap_agent";
            tenantIdKey = "OriginialTenantId";

            // Starting constructor
            Log.Trace("[PLAP] PreLoginSvc constructor started");
            Log.Info("Initializing PreLoginSvc...");

            // Check if the servicecontext and the pre-login state machine exists
            Log.Trace("[PLAP] Validating constructor parameters");
            // All four dependencies are checked before any field is assigned or handler attached,
            // so a failed construction leaves no subscriptions behind.
            if (serviceContext == null)
            {
                Log.Error("[PLAP] ServiceContext is null in constructor");
                throw new ArgumentNullException(nameof(serviceContext));
            }
            if (preLoginStateMachine == null)
            {
                Log.Error("[PLAP] PreLoginStateMachine is null in constructor");
                throw new ArgumentNullException(nameof(preLoginStateMachine));
            }
            if (tenantTokenHandler == null)
            {
                Log.Error("[PLAP] TenantTokenHandler is null in constructor");
                throw new ArgumentNullException(nameof(tenantTokenHandler));
            }
            if (globalConfigManager == null)
            {
                Log.Error("[PLAP] GlobalConfigManager is null in constructor");
                throw new ArgumentNullException(nameof(globalConfigManager));
            }
            Log.Trace("[PLAP] All constructor parameters validated successfully");

            // Define service context & token handler
            Log.Trace("[PLAP] Assigning service context and handlers");
            this.serviceContext = serviceContext;
            this.preLoginStateMachine = preLoginStateMachine;
            this.tenantTokenHandler = tenantTokenHandler;

            // Define communication instances
            Log.Trace("[PLAP] Creating PlapEventsManager with pipes: SVC='plap_ipc_server', DLL='plap_ipc_client'");
            // Only processes that pass the Microsoft-signature check may connect, which fits the
            // pre-logon component being loaded by a signed system process.
            this.plapIpcChannel = new PlapIpcChannel(new IpcServer("plap_ipc_server", null, new MicrosoftSignedProcessVerifier()));

            // Communication events
            Log.Trace("[PLAP] Attaching event handlers");
            // Handlers are attached before subscribing to configuration, because a subscription
            // may call back at once and trigger an install before the constructor returns.
            plapIpcChannel.AddMessageReceivedHandler(new EventHandler<MessageEventArgs>(HandleServerMessage));
            this.preLoginStateMachine.AddSendMessageHandler(new EventHandler<PlapIpcMessage>(HandleSendMessage));

            // Subscribe to global config's property & FF
            Log.Trace("[PLAP] Subscribing to GlobalConfig property: 'PreLoginTunnelEnabled'");
            // The property and the feature flag each feed one field; EvaluatePlapInstallation
            // combines them, so the order of subscription does not change the final state.
            globalConfigManager.SubscribeToProperty<bool>((Expression<Func<GlobalConfig, bool>>)(cfg => cfg.PreLoginTunnelEnabled), new Action<bool>(OnPreLoginTunnelEnabledChanged));

            Log.Trace("[PLAP] Subscribing to feature flag: 'ffKey.agent.prelogin.tunnel'");
            globalConfigManager.SubscribeToFeatureFlag("ffKey.agent.prelogin.tunnel", new Action<bool>(OnFeatureFlagChanged));
            Log.Info("PreLoginSvc initialized successfully.");
            Log.Trace("[PLAP] PreLoginSvc constructor completed");
        }

        /// <summary>
        /// Full path of the PLAP agent DLL next to the executable
        /// </summary>
        private static string PlapDllPath => Path.Combine(DorlaTorProcess.ExeDir, "agent_plap.dll");

        /// <summary>
        /// Retrieves the API server's authentication endpoint using the key
        /// </summary>
        /// <returns>
        /// API server's authentication endpoint as a string
        /// </returns>
        private static string GetAuthBaseUrl()
        {
            Log.Trace("[PLAP] Getting Auth Base URL from configuration");
            string url = ConfigurationManager.AppSettings["WebApi.Auth"];
            Log.Info("Auth Base URL: " + url);
            Log.Trace($"[PLAP] Auth Base URL retrieved: '{url ?? "NULL"}'");
            return url;
        }

        /// <summary>
        /// Retrieves the API servers's host endpoint using the key
        /// </summary>
        /// <returns>
        /// API server's host endpoint as a string
        /// </returns>
        private static string GetHostBaseUrl()
        {
            Log.Trace("[PLAP] Getting Host Base URL from configuration");
            string url = ConfigurationManager.AppSettings["WebApi.Host"];
            Log.Info( "Host Base URL: " + url);
            Log.Trace($"[PLAP] Host Base URL retrieved: '{url ?? "NULL"}'");
            return url;
        }

        /// <summary>
        /// Retrieves the tenant ID from the token handler, the service context or the static workspace,
        /// falling back to the stored service context state.
        /// </summary>
        /// <returns>
        /// Retrieved tenant ID as a string
        /// </returns>
        private string GetTenantId()
        {
            // Try fetching from token handler first
            string tenantId = tenantTokenHandler.GetTenantId() ?? serviceContext.OriginalTenantId ?? DorlaTorProcess.GetStaticWorkspace();
            if (!string.IsNullOrEmpty(tenantId))
            {
                Log.Info("[PLAP] Tenant ID extracted successfully");
                return tenantId;
            }

            // Try fetching from the stored service context state
            tenantId = serviceContext.GetServiceContextState().OriginalTenantId;
            if (!string.IsNullOrEmpty(tenantId))
            {
                Log.Info("[PLAP] Tenant ID = " + tenantId + " extracted from ServiceContextState storage");
                return tenantId;
            }
            Log.Info("[PLAP] Failed to extract Tenant ID");
            // An empty result makes StartAsync stop before any URL is read.
            return string.Empty;
        }

        /// <summary>
        /// Asynchronously starts the pre-login flow with the tenant ID, the auth and host URLs and the current environment
        /// </summary>
        /// <returns>Boolean if the flow started successfully or not</returns>
        public async Task<bool> StartAsync()
        {
            Log.Info("[PLAP] StartAsync called");
            Log.Trace("[PLAP] Beginning pre-login start sequence");
            
            Log.Trace("[PLAP] Step 1: Getting Tenant ID");
            string tenantId = GetTenantId();
            // Each input is checked before the state machine starts, so a missing value returns
            // false without starting a partial flow; whitespace-only values count as missing.
            if (string.IsNullOrWhiteSpace(tenantId))
            {
                Log.Error("[PLAP] Cannot start pre-login: tenant id missing");
                return false;
            }
            Log.Trace($"[PLAP] Step 1 completed: Tenant ID = '{tenantId}'");

            Log.Trace("[PLAP] Step 2: Getting Auth Base URL");
            string authBaseUrl = GetAuthBaseUrl();
            if (string.IsNullOrWhiteSpace(authBaseUrl))
            {
                Log.Error("[PLAP] Cannot start pre-login: auth base url missing");
                return false;
            }
            Log.Trace($"[PLAP] Step 2 completed: Auth Base URL = '{authBaseUrl}'");

            Log.Trace("[PLAP] Step 3: Getting Host Base URL");
            string hostBaseUrl = GetHostBaseUrl();
            if (string.IsNullOrWhiteSpace(hostBaseUrl))
            {
                Log.Error("[PLAP] Cannot start pre-login: host base url missing");
                return false;
            }
            Log.Trace($"[PLAP] Step 3 completed: Host Base URL = '{hostBaseUrl}'");

            string environment = GetCurrentEnvironment();
            if (string.IsNullOrWhiteSpace(environment))
            {
                Log.Error("[PLAP] Cannot start pre-login: Current Environment missing");
                return false;
            }
            Log.Trace($"[PLAP] Step 4 completed: Current Environment = '{environment}'");

            Log.Trace("[PLAP] Step 5: Starting PreLoginStateMachine");
            Log.Info($"[PLAP] Starting state machine with: TenantId='{tenantId}', AuthUrl='{authBaseUrl}', HostUrl='{hostBaseUrl}', Environment='{environment}'");
            

            // Only exceptions from the state machine start are caught here; failures while reading
            // the tenant or configuration values propagate to the caller.
            try
            {
                await preLoginStateMachine.StartAsync(tenantId, authBaseUrl, hostBaseUrl, environment);
                Log.Trace("[PLAP] Step 5 completed: PreLoginStateMachine started successfully");
                Log.Info("[PLAP] StartAsync completed successfully");
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[PLAP] Exception occurred during PreLoginStateMachine.StartAsync");
                return false;
            }
        }

        /// <summary>
        /// Install PLAP only if the registry value exists
        /// </summary>
        public static void InstallPlapIfNeeded()
        {
            Log.Info("[PLAP] InstallPLAPIfNeeded called");
            Log.Trace($"[PLAP] Checking registry path: '{DorlaTorProcess.ProductRegistryPath}', value: 'PreLoginTunnel'");
            
            bool installationRequired;
            try
            {
                // Determine if the value exists
                Log.Trace("[PLAP] Checking if registry value exists");
                // Only the existence of the value is checked, not its content, so any stored
                // value, even false or empty, triggers installation.
                installationRequired = RegistryManager.ValueExists(DorlaTorProcess.ProductRegistryPath, "PreLoginTunnel");
                Log.Trace($"[PLAP] Registry value exists: {installationRequired}");
            }
            catch (Exception ex)
            {
                // A registry read failure is treated as "not required" so service startup
                // continues without PLAP.
                Log.Warn(ex, "[PLAP] Failed to process registry value/s");
                Log.Trace("[PLAP] Setting installationRequired to false due to exception");
                installationRequired = false;
            }

            Log.Info($"[PLAP] Installation required: {installationRequired}");

            if (installationRequired)
            {
                Log.Trace("[PLAP] Proceeding with PLAP installation");
                PLAPInstall();
            }
            else
            {
                Log.Trace("[PLAP] Skipping PLAP installation");
            }
        }

        /// <summary>
        /// Uninstalls PLAP
        /// </summary>
        public static void UninstallPlap()
        {
            Log.Info("[PLAP] Uninstalling PLAP: " + DorlaTorProcess.ProductName);
            Log.Trace("[PLAP] Creating PLAPInstaller instance for uninstallation");
            PLAPInstaller plapInstaller = new PLAPInstaller();
            Log.Trace("[PLAP] Calling UninstallPLAP on installer");
            plapInstaller.UninstallPLAP();
            Log.Info("[PLAP] Finished uninstalling PLAP.");
            Log.Trace("[PLAP] UninstallPLAP completed");
        }

        /// <summary>
        /// Installs PLAP using the agent DLL, the product name and the logs directory
        /// </summary>
        private static void PLAPInstall()
        {
            string dllPath = PlapDllPath;
            Log.Info("[PLAP] Installing PLAP: " + DorlaTorProcess.ProductName + ", " + dllPath);
            Log.Trace($"[PLAP] DLL Path: '{dllPath}', Product Name: '{DorlaTorProcess.ProductName}'");
            Log.Trace("[PLAP] Creating PLAPInstaller instance for installation");
            PLAPInstaller plapInstaller = new PLAPInstaller();
            string logsDir = DorlaTorProcess.GetPlapLogsDirectory();

            // Pass the logs directory to the installer
            Log.Trace("[PLAP] Calling InstallPLAP on installer");
            // The result is only logged; a failed install does not throw or change any state, and
            // the next configuration change tries again.
            bool isInstalled = plapInstaller.InstallPLAP(dllPath, DorlaTorProcess.ProductName, logsDir);
            
            Log.Info($"[PLAP] Installation result: {isInstalled}");
            Log.Trace($"[PLAP] InstallPLAP completed with result: {isInstalled}");
        }

        /// <summary>
        /// Updates the class's instance of this whenever there's a property change event
        /// </summary>
        /// <param name="enabled">the new value of the property</param>
        private void OnPreLoginTunnelEnabledChanged(bool enabled)
        {
            Log.Info($"[PLAP] PreLoginTunnelEnabled property changed to {enabled}");
            // Both change handlers take the same lock so the two flags are read together and
            // install or uninstall calls never overlap; the installer runs while the lock is held,
            // so a slow install delays the other handler.
            lock (syncLock)
            {
                propertyEnabled = enabled;
                EvaluatePlapInstallation();
            }
        }

        /// <summary>
        /// Updates the class's instance of this whenever there's a feature flag event
        /// </summary>
        /// <param name="enabled">the new value of the feature flag</param>
        private void OnFeatureFlagChanged(bool enabled)
        {
            Log.Trace($"[PLAP] Feature flag 'ffKey.agent.prelogin.tunnel' changed to: {enabled}");
            lock (syncLock)
            {
                featureFlagEnabled = enabled;
                EvaluatePlapInstallation();
            }
        }

        /// <summary>
        /// Determines if the application should install PLAP with the updated value
        /// Called whenever the feature flag or the property changes
        /// </summary>
        private void EvaluatePlapInstallation()
        {
            Log.Trace($"[PLAP] Evaluating PLAP installation conditions: PropertyEnabled={propertyEnabled}, FeatureFlagEnabled={featureFlagEnabled}");
            // Both sources must be true to install; PLAP is removed when either the property
            // or the feature flag is false. Both start false, so the first callback to arrive
            // runs an uninstall even if the other source has not reported yet.
            if (propertyEnabled && featureFlagEnabled)
            {
                Log.Info("[PLAP] GlobalConfig indicates PLAP should be installed");
                PLAPInstall();
            }
            else
            {
                Log.Info("[PLAP] GlobalConfig indicates PLAP should not be installed");
                UninstallPlap();
            }
        }

        /// <summary>
        /// Retrieve the current environment
        /// </summary>
        /// <returns>the current environment</returns>
        private static string GetCurrentEnvironment()
        {
            Log.Trace("[PLAP] Getting Current Environment from configuration");
            string environment = ConfigurationManager.CurrentEnvironment;
            Log.Info("Current Enviroment: " + environment);
            Log.Trace($"[PLAP] Current Environment retrieved: '{environment ?? "NULL"}'");
            return environment;
        }

        /// <summary>
        /// Handles IPC messages from the other process by calling lower-level methods
        /// </summary>
        /// <param name="sender">the sender of an IPC mesasge from another process</param>
        /// <param name="e">the message received</param>
        private void HandleServerMessage(object sender, EventArgs e)
        {
            Log.Trace("[PLAP] HandleServerMessage called");
            Log.Trace($"[PLAP] Sender: {sender?.GetType().Name ?? "NULL"}, EventArgs type: {e?.GetType().Name ?? "NULL"}");
            if (!(e is MessageEventArgs messageEventArgs))
            {
                Log.Warn("[PLAP] Received invalid message event args.");
                Log.Trace($"[PLAP] EventArgs is not MessageEventArgs, actual type: {e?.GetType().Name ?? "NULL"}");
                return;
            }

            IpcMessage message = messageEventArgs.Message;
            Log.Trace($"[PLAP] Message received - Type: {message?.Type}, SubType: {message?.SubType}, Id: {message?.Id}");
            
            // A null message is not guarded here, so the next line throws before the try block;
            // the null checks in the trace above only protect the log text.
            string str = message.Content;
            Log.Trace($"[PLAP] Message content length: {str?.Length ?? 0}");
            
            try
            {
                // Deserializing null or empty content yields null rather than an exception, which
                // lands in the invalid-message branch; malformed JSON throws and is logged by the
                // catch below.
                PlapIpcMessage plapMessage = JsonConvert.DeserializeObject<PlapIpcMessage>(str);
                Log.Trace($"[PLAP] Deserialized message type: {plapMessage?.MessageType}");
                
                if (plapMessage == null)
                {
                    Log.Warn("[PLAP] Received invalid PLAP IPC message.");
                    Log.Trace("[PLAP] Deserialized message is null");
                }
                else
                {
                    Log.Trace($"[PLAP] Processing message type: {plapMessage.MessageType}");
                    // Start is the only request handled; every other type is logged and ignored
                    // with no reply sent.
                    if (plapMessage.MessageType == PlapIpcMessageType.Start)
                    {
                        Log.Info("[PLAP] Received PLAP_START message.");
                        Log.Trace("[PLAP] Calling StartAsync (fire and forget)");
                        // The returned task is not awaited, so this handler returns before the
                        // flow finishes; StartAsync catches its own state machine exceptions and
                        // reports failure only through its return value and the log, which are
                        // dropped here.
                        StartAsync();
                    }
                    else
                    {
                        Log.Warn($"[PLAP] Unknown PLAP IPC message type '{plapMessage.MessageType}'.");
                        Log.Trace($"[PLAP] Unhandled message type: {plapMessage.MessageType}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[PLAP] Exception occurred while handling server message");
                Log.Trace($"[PLAP] Message content that caused exception: '{str ?? "NULL"}'");
            }
        }

        /// <summary>
        /// Creates a json object and serializes it
        /// Sends the serialized object via the IPC channel once the pre-login state machine raises a message
        /// </summary>
        /// <param name="sender">the object that sends the message</param>
        /// <param name="message">the PLAP IPC message to send</param>
        private void HandleSendMessage(object sender, PlapIpcMessage message)
        {
            Log.Trace("[PLAP] HandleSendMessage called");
            Log.Trace($"[PLAP] Sender: {sender?.GetType().Name ?? "NULL"}, Message type: {message?.MessageType}");
            if (message == null)
            {
                Log.Warn("[PLAP] Received null PlapIpcMessage");
                return;
            }

            try
            {
                IpcMessage ipcMessage;
                switch (message.MessageType)
                {
                    case PlapIpcMessageType.StartResponse:
                        Log.Info("[PLAP] Sending PLAP_START_RESPONSE message.");
                        // messageId is read and incremented without the lock; if the state machine
                        // raises messages from more than one thread, two messages can get the same
                        // Id.
                        Log.Trace($"[PLAP] Creating callback message with ID: {messageId}");
                        ipcMessage = new IpcMessage
                        {
                            Type = IpcMessageType.Response,
                            SubType = Enum.GetName(typeof(PlapIpcMessageType), PlapIpcMessageType.StartResponse),
                            Id = messageId++,
                            OriginalId = 0,
                            ClientPid = Environment.ProcessId,
                            UtcTimeStamp = DateTime.UtcNow,
                            Content = JsonConvert.SerializeObject(message)
                        };
                        Log.Trace($"[PLAP] Callback message created - ID: {ipcMessage.Id}, PID: {ipcMessage.ClientPid}");
                        plapIpcChannel.SendMessage(ipcMessage);
                        Log.Trace("[PLAP] Callback message sent successfully");
                        break;
                    case PlapIpcMessageType.Status:
                        Log.Info("[PLAP] Sending PLAP_STATUS message.");
                        Log.Trace($"[PLAP] Creating status message with ID: {messageId}");
                        ipcMessage = new IpcMessage
                        {
                            Type = IpcMessageType.Event,
                            SubType = Enum.GetName(typeof(PlapIpcMessageType), PlapIpcMessageType.Status),
                            Id = messageId++,
                            OriginalId = 0,
                            ClientPid = Environment.ProcessId,
                            UtcTimeStamp = DateTime.UtcNow,
                            Content = JsonConvert.SerializeObject(message)
                        };
                        Log.Trace($"[PLAP] Status message created - ID: {ipcMessage.Id}, PID: {ipcMessage.ClientPid}");
                        plapIpcChannel.SendMessage(ipcMessage);
                        Log.Trace("[PLAP] Status message sent successfully");
                        break;
                    default:
                        // Only StartResponse and Status are forwarded; any other type raised by
                        // the state machine is dropped with a warning.
                        Log.Warn("[PLAP] Unknown payload type '" + message.Payload?.GetType().Name + "'.");
                        Log.Trace($"[PLAP] Unhandled message type: {message.MessageType}, Payload type: {message.Payload?.GetType().Name ?? "NULL"}");
                        break;
                }
            }
            catch (Exception ex)
            {
                // Send failures are logged and swallowed so the state machine's event raise is not
                // interrupted.
                Log.Error(ex, $"[PLAP] Exception occurred while handling send message of type: {message.MessageType}");
            }
        }
    }
}

namespace KeyValueModels
{
    /// <summary>
    /// Holds a string key and a string value
    /// </summary>
    public class StringPair
    {
        private string key;
        private string value;

        public string GetKey() => this.key;

        public void SetKey(string key) => this.key = key;

        public string GetValue() => this.value;

        public void SetValue(string value) => this.value = value;
    }
}
