/*
 * Drives a pre-login flow through the Idle, Authenticate, Login, Vpn and Error states, and reports
 * progress to listeners as PlapIpcMessage values. Public *Async methods and the callbacks from the
 * authorization library, client session and VPN connector each fire a trigger through
 * TriggerStateChange. OnTriggerFired copies trigger parameters and error kinds into fields, and
 * OnStateChanged runs the entry handler of the new state. Each handler either returns a follow-up
 * trigger or returns null and waits for a callback. Start arguments, the id token and the last
 * error are shared across states and cleared on entering Idle or Error. A successful VPN
 * connection saves a SessionInfo to the in-memory store, and VPN failures and the Error state
 * clear it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using App.Sessions;
using Authorization.Callbacks;
using Ipc.ClientSession;
using NLog;
using PlapActivity;
using PlapIpcMessages;
using PreLogin;
using PreLoginEvents;
using PreLoginStates;
using PreLoginStorage;
using PreLoginTriggers;
using DorlaTor.Core.Http.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.StateMachine;
using DorlaTor.Service.PreLogonAccess.IPC.api.model;
using VpnConnectorContract;
using ApplyResult = global::PreLoginStates.PreLoginFlowState;
using PreLoginTrigger = global::VpnCore.Status.VpnStatus;

namespace PreLogonStateMachine
{
    public class PreLoginStateMachine
        : StateMachineBase2<ApplyResult, PreLoginTrigger>,
            IAuthorizationCallbacks,
            IPlapActivityNotifier
    {
        /// <summary>
        /// Created on the first entry to Authenticate and reused on later runs; it receives this
        /// instance as its callback target, so its results arrive through the OnAuthorization*
        /// methods.
        /// </summary>
        private PreLoginAuthorization _authorizationService;
        /// <summary>
        /// Replaced with a new source on each entry to Authenticate after validation passes;
        /// CancelAuthenticate cancels the current one, which stops the token handed to the
        /// authorization service.
        /// </summary>
        private CancellationTokenSource _authenticateCancellationTokenSource;
        /// <summary>
        /// Receives the SessionInfo built after a VPN connection and is cleared on VPN failure and
        /// in the Error state; its restore callback is wired in the constructor.
        /// </summary>
        private readonly InMemoryPreLoginStateStore _preLoginStateStore;
        private readonly IClientSession _clientSession;
        private readonly IVpnConnector _vpnConnector;
        private readonly IHttpClientWrapper _httpClientWrapper;
        private readonly IServiceMonitorSvc _serviceMonitorSvc;

        // Transient authentication/session data - cleared on state transitions
        private string _idToken;
        private string _tenantId;
        private string _authBaseUrl;
        private string _hostBaseUrl;
        private string _currentEnvironment;

        /// <summary>
        /// Set by the error cases of OnTriggerFired and by OnAuthorizationFailure, and read by
        /// EnterError to choose which status to report.
        /// </summary>
        private PlapStatus _lastErrorStatus;
        private readonly NLog.Logger _logger = LogManager.GetLogger("PreLoginTunnel");

        /// <summary>
        /// Private so only this class can raise it; outside listeners attach through
        /// AddMessageHandler and receive both Status and StartResponse messages, all raised with
        /// this instance as sender.
        /// </summary>
        private event EventHandler<PlapIpcMessage> SendMessageEvent;
        public event Action PlapActivityStarted;
        public event Action PlapActivityFinished;

        /// <summary>
        /// Holds the exception that describes the latest failure; EnterError uses its message as
        /// the status text, and CleanupTransientData resets it to null.
        /// </summary>
        private Exception _lastError;

        /// <summary>
        /// Adds a listener for the outgoing IPC messages; the same handler added twice is invoked
        /// twice, following normal delegate combination.
        /// </summary>
        public void AddMessageHandler(EventHandler<PlapIpcMessage> handler)
        {
            SendMessageEvent += handler;
        }

        public void RemoveMessageHandler(EventHandler<PlapIpcMessage> handler)
        {
            SendMessageEvent -= handler;
        }

        public Exception GetLastError()
        {
            return _lastError;
        }

        private void SetLastError(Exception error)
        {
            _lastError = error;
        }

        /// <summary>
        /// The base is given Idle as the starting state, so no handler runs until the first
        /// trigger, normally Start from StartAsync.
        /// </summary>
        public PreLoginStateMachine(
            IClientSession clientSession,
            IVpnConnector vpnConnector,
            InMemoryPreLoginStateStore preLoginStateStore,
            IHttpClientWrapper httpClientWrapper,
            IServiceMonitorSvc serviceMonitorSvc)
            : base(ApplyResult.Idle)
        {
            _logger.Trace("[PLAP] PreLoginStateMachine constructor called");
            _clientSession = clientSession;
            _vpnConnector = vpnConnector;
            _httpClientWrapper = httpClientWrapper;
            _serviceMonitorSvc = serviceMonitorSvc;

            _logger.Trace("[PLAP] Configuring state machine transitions");
            // Happy path: Start moves Idle to Authenticate, Authenticated moves to Login,
            // LoginSucceeded moves to Vpn, and VpnConnected returns to Idle. Stop leads to Idle
            // from every state except Idle, and Start from Error or from Authenticate begins a
            // fresh authentication.
            State(ApplyResult.Idle)
                .Transition(PreLoginTrigger.Start, ApplyResult.Authenticate)
                .Transition(PreLoginTrigger.ConnectivityError, ApplyResult.Error);

            // VpnConnected here is the trigger EnterAuthenticate returns when a VPN is already up
            // and the UI is running, so the machine goes straight back to Idle without
            // authenticating.
            State(ApplyResult.Authenticate)
                .Transition(PreLoginTrigger.VpnConnected, ApplyResult.Idle)
                .Transition(PreLoginTrigger.Authenticated, ApplyResult.Login)
                .Transition(PreLoginTrigger.AuthFailed, ApplyResult.Error)
                .Transition(PreLoginTrigger.ConnectivityError, ApplyResult.Error)
                .Transition(PreLoginTrigger.AuthTimeout, ApplyResult.Error)
                .Transition(PreLoginTrigger.Stop, ApplyResult.Idle)
                .Transition(PreLoginTrigger.Start, ApplyResult.Authenticate);

            State(ApplyResult.Login)
                .Transition(PreLoginTrigger.LoginSucceeded, ApplyResult.Vpn)
                .Transition(PreLoginTrigger.LoginFailed, ApplyResult.Error)
                .Transition(PreLoginTrigger.Stop, ApplyResult.Idle);

            State(ApplyResult.Vpn)
                .Transition(PreLoginTrigger.VpnConnected, ApplyResult.Idle)
                .Transition(PreLoginTrigger.VpnError, ApplyResult.Error)
                .Transition(PreLoginTrigger.Stop, ApplyResult.Idle);

            State(ApplyResult.Error)
                .Transition(PreLoginTrigger.Stop, ApplyResult.Idle)
                .Transition(PreLoginTrigger.Start, ApplyResult.Authenticate);

            _logger.Trace("[PLAP] PreLoginStateMachine initialized successfully in Idle state");
            // Registers a callback that raises PlapActivityFinished, so listeners also learn of a
            // finished activity when the store runs its restore callbacks.
            _preLoginStateStore = preLoginStateStore;
            _preLoginStateStore.AddRestoreCallback(RaisePlapActivityFinished);
        }


        /// <summary>
        /// The only public API to start the state machine.
        /// Initializes a new authentication flow.
        /// </summary>
        public Task StartAsync(string tenantId, string authBaseUrl, string hostBaseUrl, string environment)
        {
            _logger.Trace($"[PLAP] StartAsync called " +
                          $"TenantId: {tenantId}, " +
                          $"AuthBaseUrl: {authBaseUrl}, " +
                          $"HostBaseUrl: {hostBaseUrl}, " +
                          $"Environment: {environment}");

            // The four values travel as one PreLoginStartArgs parameter on the trigger;
            // OnTriggerFired unpacks them into fields before EnterAuthenticate reads them.
            var triggerType = PreLoginTrigger.Start;
            var args = new PreLoginStartArgs
            {
                TenantId = tenantId
            };
            args.SetAuthBaseUrl(authBaseUrl);
            args.SetHostBaseUrl(hostBaseUrl);
            args.SetEnvironment(environment);
            return TriggerStateChange(triggerType, args);
        }

        /// <summary>
        /// The public API to stop the state machine.
        /// Transitions back to the idle state.
        /// </summary>
        public Task StopAsync()
        {
            // Passes no parameter; the Stop case of OnTriggerFired raises PlapActivityFinished,
            // and every state that accepts Stop leads to Idle, whose handler clears transient
            // data.
            _logger.Trace("[PLAP] StopAsync called");
            return TriggerStateChange(PreLoginTrigger.Stop, null);
        }

        /// <summary>
        /// The public (or better to say, internal public) API to trigger state machine to transition authenticated state.
        /// </summary>
        public Task AuthenticatedAsync(string idToken)
        {
            // The token becomes the trigger parameter; only a string parameter is stored into
            // _idToken by OnTriggerFired, which EnterLogin then checks.
            _logger.Trace($"[PLAP] AuthenticatedAsync called with token (length: {idToken?.Length ?? 0})");
            return TriggerStateChange(PreLoginTrigger.Authenticated, idToken);
        }

        /// <summary>
        /// The public (or better to say, internal public) API to trigger state machine to transition any auth error state.
        /// </summary>
        public Task AuthFailedAsync(Exception ex)
        {
            // The exception goes along as the trigger parameter, but the error text that
            // EnterError reports comes from _lastError, set by the caller before this runs.
            _logger.Trace("[PLAP] AuthFailedAsync called with exception: " + ex?.Message);
            return TriggerStateChange(PreLoginTrigger.AuthFailed, ex);
        }

        public Task LoginSucceededAsync()
        {
            _logger.Trace("[PLAP] LoginSucceededAsync called");
            var triggerType = PreLoginTrigger.LoginSucceeded;
            return TriggerStateChange(triggerType, null);
        }

        public Task LoginFailedAsync(Exception ex)
        {
            _logger.Trace("[PLAP] LoginFailedAsync called with exception: " + ex?.Message);
            var triggerType = PreLoginTrigger.LoginFailed;
            return TriggerStateChange(triggerType, ex);
        }

        public Task VpnConnectedAsync()
        {
            _logger.Trace("[PLAP] VpnConnectedAsync called");
            var triggerType = PreLoginTrigger.VpnConnected;
            return TriggerStateChange(triggerType, null);
        }

        public Task VpnErrorAsync(Exception ex)
        {
            _logger.Trace("[PLAP] VpnErrorAsync called with exception: " + ex?.Message);
            return TriggerStateChange(PreLoginTrigger.VpnError, ex);
        }

        public Task ConnectivityErrorAsync()
        {
            _logger.Trace("[PLAP] ConnectivityErrorAsync called");
            return TriggerStateChange(PreLoginTrigger.ConnectivityError, null);
        }

        public Task AuthTimeoutErrorAsync()
        {
            _logger.Trace("[PLAP] AuthTimeoutErrorAsync called");
            return TriggerStateChange(PreLoginTrigger.AuthTimeout, null);
        }


        #region Cancel

        /// <summary>
        /// Triggers the CancellationTokenSource handed to the authorization service on the latest
        /// Authenticate entry; if Authenticate was never entered, the null-conditional makes this a
        /// no-op.
        /// </summary>
        protected virtual Task CancelAuthenticate()
        {
            _logger.Trace("[PLAP] OnCancelAuthenticateAsync called");
            _authenticateCancellationTokenSource?.Cancel();
            _logger.Trace("[PLAP] OnCancelAuthenticateAsync completed");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Detaching the connected and disconnected handlers keeps a late client-session event from
        /// firing LoginSucceeded or LoginFailed after the machine has left Login.
        /// </summary>
        protected virtual Task CancelLogin()
        {
            _logger.Trace("[PLAP] OnCancelLoginAsync called - unsubscribing login events");
            UnsubscribeLoginEvents();
            _logger.Trace("[PLAP] OnCancelLoginAsync completed");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Detaching the connector's handlers keeps a late result from firing VpnConnected or
        /// VpnError, and from saving or clearing the store, after Vpn has been left.
        /// </summary>
        protected virtual Task CancelVpn()
        {
            _logger.Trace("[PLAP] OnCancelVpnAsync called - unsubscribing VPN events");
            UnsubscribeVpnEvents();
            _logger.Trace("[PLAP] OnCancelVpnAsync completed");
            return Task.CompletedTask;
        }
        #endregion


        #region StateChanged

        /// <summary>
        /// Dispatches to the entry handler of the new state and hands its result back to the base;
        /// a null result means the state waits for an external callback to fire the next trigger.
        /// </summary>
        protected override async
            Task<TriggerInstance> OnStateChanged(ApplyResult state)
        {
            _logger.Trace(
                $"[PLAP] OnStateChanged called - Current State: {CurrentState}, New State: {state}");
            TriggerInstance triggerInstance;
            switch (state)
            {
                case ApplyResult.Idle:
                    _logger.Trace("[PLAP] Entering Idle state handler");
                    triggerInstance = await EnterIdle();
                    break;
                case ApplyResult.Authenticate:
                    _logger.Trace("[PLAP] Entering Authenticate state handler");
                    // Raised before the handler runs, so listeners see the activity start even
                    // when EnterAuthenticate immediately returns a VpnConnected or AuthFailed
                    // trigger.
                    PlapActivityStarted?.Invoke();
                    triggerInstance = await EnterAuthenticate();
                    break;
                case ApplyResult.Login:
                    _logger.Trace("[PLAP] Entering Login state handler");
                    triggerInstance = await EnterLogin();
                    break;
                case ApplyResult.Vpn:
                    _logger.Trace("[PLAP] Entering Vpn state handler");
                    triggerInstance = await EnterVpn();
                    break;
                case ApplyResult.Error:
                    _logger.Trace("[PLAP] Entering Error state handler");
                    // Raised before EnterError sends its status and clears the transient data.
                    PlapActivityFinished?.Invoke();
                    triggerInstance = await EnterError();
                    break;
                default:
                    triggerInstance = null;
                    break;
            }

            _logger.Trace(
                $"[PLAP] State handler completed for {state}, returning trigger: {triggerInstance?.Type.ToString() ?? "null"}");
            return triggerInstance;
        }

        #endregion

        #region Trigger

        /// <summary>
        /// Records side data for each trigger and always returns true. The error cases only set
        /// _lastErrorStatus and leave _lastError as the caller set it.
        /// </summary>
        protected override bool OnTriggerFired(TriggerInstance triggerInstance)
        {
            bool result = true;
            _logger.Trace(
                $"[PLAP] OnTriggerFired called - Trigger: {triggerInstance.Type}, Current State: {CurrentState}");
            switch (triggerInstance.Type)
            {
                case PreLoginTrigger.Authenticated:
                    _logger.Trace("[PLAP] Processing Authenticated trigger");
                    // A null or non-string parameter leaves any previous _idToken unchanged, and
                    // EnterLogin then sees whatever value that field holds.
                    if (triggerInstance.Param is string token)
                    {
                        _idToken = token;
                        _logger.Trace($"[PLAP] IdToken captured in trigger (length: {token?.Length ?? 0})");
                    }
                    break;

                case PreLoginTrigger.LoginSucceeded:
                    _logger.Trace("[PLAP] Processing LoginSucceeded trigger");
                    break;

                case PreLoginTrigger.VpnConnected:
                    _logger.Trace("[PLAP] Processing VpnConnected trigger");
                    break;

                case PreLoginTrigger.Start:
                    _logger.Trace("[PLAP] Processing Start trigger");
                    // Stores the start arguments for EnterAuthenticate; a missing or differently
                    // typed parameter leaves the fields as they were, often null after cleanup,
                    // which EnterAuthenticate then rejects as a missing TenantId.
                    if (triggerInstance.Param is PreLoginStartArgs startArgs)
                    {
                        _tenantId = startArgs.TenantId;
                        _authBaseUrl = startArgs.GetAuthBaseUrl();
                        _hostBaseUrl = startArgs.GetHostBaseUrl();
                        _currentEnvironment = startArgs.GetEnvironment();
                        _logger.Trace(
                            $"[PLAP] Start args captured." +
                            $"TenantId='{_tenantId}', " +
                            $"AuthBaseUrl='{_authBaseUrl}', " +
                            $"HostBaseUrl='{_hostBaseUrl}', " +
                            $"CurrentEnvironment='{_currentEnvironment}'");
                    }
                    break;

                case PreLoginTrigger.AuthFailed:
                    _logger.Trace("[PLAP] Processing AuthFailed trigger");
                    _lastErrorStatus = PlapStatus.AuthError;
                    break;

                case PreLoginTrigger.AuthTimeout:
                    _logger.Trace("[PLAP] Processing AuthTimeout trigger");
                    _lastErrorStatus = PlapStatus.AuthTimeoutError;
                    break;

                case PreLoginTrigger.LoginFailed:
                    _logger.Trace("[PLAP] Processing LoginFailed trigger");
                    _lastErrorStatus = PlapStatus.LoginError;
                    break;

                case PreLoginTrigger.VpnError:
                    _logger.Trace("[PLAP] Processing VpnError trigger");
                    _lastErrorStatus = PlapStatus.VpnError;
                    break;

                case PreLoginTrigger.ConnectivityError:
                    _logger.Trace("[PLAP] Processing ConnectivityError trigger");
                    _lastErrorStatus = PlapStatus.ConnectivityError;
                    break;
                case PreLoginTrigger.Stop:
                    _logger.Trace("[PLAP] Processing Stop trigger");
                    PlapActivityFinished?.Invoke();
                    break;
                default:
                    break;
            }

            _logger.Trace($"[PLAP] Trigger {triggerInstance.Type} processed successfully, result: {result}");
            return result;
        }

        #endregion

        /// <summary>
        /// Maps the state whose handler is being cancelled to its cancel routine; Idle and Error
        /// have nothing to undo and get a completed task.
        /// </summary>
        protected override Task OnStateChangeHandlerCancelled(ApplyResult state)
        {
            Task cancellationTask = Task.CompletedTask;
            _logger.Trace($"[PLAP] OnStateChangeHandlerCancelled called for state: {state}");

            switch (state)
            {
                case ApplyResult.Authenticate:
                    _logger.Trace("[PLAP] Cancelling Authenticate state");
                    cancellationTask = CancelAuthenticate();
                    break;
                case ApplyResult.Login:
                    _logger.Trace("[PLAP] Cancelling Login state");
                    cancellationTask = CancelLogin();
                    break;
                case ApplyResult.Vpn:
                    _logger.Trace("[PLAP] Cancelling Vpn state");
                    cancellationTask = CancelVpn();
                    break;
                default:
                    break;
            }

            _logger.Trace($"[PLAP] Cancellation handled for state: {state}");
            return cancellationTask;
        }

        #region Auth lib events

        /// <summary>
        /// Forwards the verification details from the authorization library to listeners as a
        /// StartResponse: the first value of the holder is sent as the Url and the second as
        /// ExpiresIn.
        /// </summary>
        public void OnAuthorizationVerificationReceived(
            TripleValueModels.TripleValueHolder verificationPayload)
        {
            _logger.Trace("[PLAP] OnAutherizationVerificationReceived called");
            // A null payload is only logged; no trigger fires, so the machine stays in
            // Authenticate until another callback, a timeout or Stop.
            if (verificationPayload == null)
            {
                _logger.Trace("[PLAP] Verification payload is null, cannot process");
                return;
            }

            var payload = new PreLogonAuthModels.PlapResponses.DeviceAuthorization2()
            {
                Url = verificationPayload.GetFirstValue(),
                TenantId = _tenantId,
                ExpiresIn = verificationPayload.GetSecondValue()
            };

            var sdpPayload = new PlapIpcMessage()
            {
                MessageType = PlapIpcMessageType.StartResponse,
                MessagePayload = payload
            };
            _logger.Trace("[PLAP] Invoking SendMessageEvent with StartResponse");
            SendMessageEvent?.Invoke(this, sdpPayload);

            _logger.Info(
                $"[PLAP] Verification URI received: {verificationPayload.GetFirstValue()}");
        }

        /// <summary>
        /// Really a success to login PLAP
        /// </summary>
        public void OnAuthorizationSuccess(SingleValueModels.ValueHolder payload)
        {
            _logger.Trace("[PLAP] OnAutherizationSuccess called");
            // A null payload and an empty token are both turned into AuthFailed with a descriptive
            // _lastError, which moves Authenticate to Error.
            if (payload == null)
            {
                _logger.Trace("[PLAP] Success payload is null, cannot process");
                SetLastError(new Exception("Authentication failed - null payload"));
                _ = AuthFailedAsync(GetLastError());
                return;
            }

            if (string.IsNullOrEmpty(payload.GetValue()))
            {
                _logger.Trace("[PLAP] IdToken is null or empty in success payload");
                SetLastError(new Exception("Authentication failed - missing IdToken"));
                _ = AuthFailedAsync(GetLastError());
                return;
            }

            _logger.Trace(
                $"[PLAP] Processing HandleAuthenticationSucceeded - IdToken present: {!string.IsNullOrEmpty(payload.GetValue())}");
            // The Authenticated status goes out before the trigger, so listeners see it before the
            // Login status sent by EnterLogin.
            OnStatusUpdate(PlapStatus.Authenticated,
                PlapStatusHelpers.PlapStatusExtensions.GetDescription(PlapStatus.Authenticated));
            // Not awaited; the discard lets this callback return at once while the state machine
            // runs the transition to Login.
            _ = AuthenticatedAsync(payload.GetValue());
        }

        /// <summary>
        /// Turns an error code from the authorization library into a trigger. Example: a first
        /// value of "timeout" sets _lastError to "timeout: " followed by the description and fires
        /// AuthTimeout, which OnTriggerFired maps to AuthTimeoutError before EnterError reports it.
        /// </summary>
        public void OnAuthorizationFailure(PairValueModels.PairValueHolder payload)
        {
            _logger.Trace("[PLAP] HandleAuthenticationFailed called");
            if (payload != null)
            {
                _logger.Warn(
                    $"[PLAP] Authentication failed. ErrorName: {payload.GetFirstValue()}, Description: {payload.GetSecondValue()}");
                SetLastError(new Exception($"{payload.GetFirstValue()}: {payload.GetSecondValue()}"));
            }
            else
            {
                _logger.Trace("[PLAP] Unknown event args type in failure handler");
                SetLastError(new Exception($"Unknown authentication failure."));
            }
            // A null payload gives a null switch value, which falls to the default case and is
            // treated as a plain authentication failure.
            switch (payload?.GetFirstValue())
            {
                // Fires ConnectivityError instead of AuthFailed, so EnterError reports the
                // ConnectivityError status while still using the message set above.
                case "network_unavailable":
                    _ = ConnectivityErrorAsync();
                    break;
                case "timeout":
                    _ = AuthTimeoutErrorAsync();
                    break;
                default:
                    _lastErrorStatus = PlapStatus.AuthError;
                    _ = AuthFailedAsync(GetLastError());
                    break;
            }
        }


        /// <summary>
        /// Mirrors SubscribeLoginEvents with the same two handlers; called when Login is cancelled
        /// and when starting the client session throws.
        /// </summary>
        private void UnsubscribeLoginEvents()
        {
            _logger.Trace("[PLAP] UnsubscribeLoginEvents called");
            if (_clientSession != null)
            {
                _clientSession.RemoveConnectedHandler(HandleLoginSucceeded);
                _clientSession.RemoveDisconnectedHandler(HandleLoginFailed);
                _logger.Trace("[PLAP] Login events unsubscribed successfully");
            }
            else
            {
                _logger.Trace("[PLAP] PreLoginLogin service is null, no events to unsubscribe");
            }
        }

        /// <summary>
        /// Called just before _clientSession.Start so a connected or disconnected event raised
        /// during start is not missed.
        /// </summary>
        private void SubscribeLoginEvents()
        {
            _logger.Trace("[PLAP] SubscribeLoginEvents called");
            if (_clientSession != null)
            {
                _clientSession.AddConnectedHandler(HandleLoginSucceeded);
                _clientSession.AddDisconnectedHandler(HandleLoginFailed);
                _logger.Trace("[PLAP] Login events subscribed successfully");
            }
            else
            {
                _logger.Trace("[PLAP] PreLoginLogin service is null, cannot subscribe to events");
            }
        }

        /// <summary>
        /// Raised by the client session when it connects; sends the LoggedIn status and fires
        /// LoginSucceeded, which moves Login to Vpn.
        /// </summary>
        private async void HandleLoginSucceeded(object sender, EventArgs e)
        {
            _logger.Trace("[PLAP] HandleLoginSucceeded called - Sender: " +
                          (sender?.GetType()?.Name) + ", Args: " + (e?.GetType()?.Name));
            OnStatusUpdate(PlapStatus.LoggedIn,
                PlapStatusHelpers.PlapStatusExtensions.GetDescription(PlapStatus.LoggedIn));
            await LoginSucceededAsync();
        }

        /// <summary>
        /// Raised when the client session disconnects. With TextEventArgs the key and value form
        /// _lastError as "key: value"; with any other args type the previous _lastError is kept and
        /// passed on with LoginFailed.
        /// </summary>
        private async void HandleLoginFailed(object sender, EventArgs e)
        {
            _logger.Trace("[PLAP] HandleLoginFailed called - Sender: " +
                          (sender?.GetType()?.Name) + ", Args: " + e?.GetType()?.Name);
            if (e is TextEventArgs ex)
            {
                _logger.Warn(
                    $"[PLAP] Login failed. Error: {ex.Key}, Description: {ex.Value}");
                SetLastError(new Exception($"{ex.Key}: {ex.Value}"));
            }
            else
            {
                _logger.Trace("[PLAP] Unknown event args type in login failure handler: " + e?.GetType()?.Name);
            }

            await LoginFailedAsync(GetLastError());
        }

        /// <summary>
        /// Mirrors SubscribeVpnEvents; called when Vpn is cancelled and when the connector's Start
        /// throws.
        /// </summary>
        private void UnsubscribeVpnEvents()
        {
            _logger.Trace("[PLAP] UnsubscribeVpnEvents called");
            if (_vpnConnector != null)
            {
                _vpnConnector.VpnConnectionSucceeded -= HandleVpnConnectionSucceeded;
                _vpnConnector.VpnConnectionFailed -= HandleVpnConnectionFailed;
                _logger.Trace("[PLAP] VPN events unsubscribed successfully");
            }
            else
            {
                _logger.Trace("[PLAP] PreLoginVPN service is null, no events to unsubscribe");
            }
        }

        /// <summary>
        /// Subscribing before _vpnConnector.Start lets a success or failure raised during start
        /// reach the handlers.
        /// </summary>
        private void SubscribeVpnEvents()
        {
            _logger.Trace("[PLAP] SubscribeVpnEvents called");
            if (_vpnConnector != null)
            {
                _vpnConnector.VpnConnectionSucceeded += HandleVpnConnectionSucceeded;
                _vpnConnector.VpnConnectionFailed += HandleVpnConnectionFailed;
                _logger.Trace("[PLAP] VPN events subscribed successfully");
            }
            else
            {
                _logger.Trace("[PLAP] PreLoginVPN service is null, cannot subscribe to events");
            }
        }

        /// <summary>
        /// On a VPN connection, sends the VpnConnected status, saves a SessionInfo built from the
        /// client session and connector into the store, and only then fires VpnConnected, so the
        /// state is stored before the machine returns to Idle.
        /// </summary>
        private async void HandleVpnConnectionSucceeded(object sender, EventArgs e)
        {
            _logger.Trace("[PLAP] HandleVpnConnectionSucceeded called - Sender: " +
                          (sender?.GetType()?.Name) + ", Args: " + e?.GetType()?.Name);
            OnStatusUpdate(PlapStatus.VpnConnected,
                PlapStatusHelpers.PlapStatusExtensions.GetDescription(PlapStatus.VpnConnected));
            var userProfile = _clientSession.GetUserProfile();
            var sessionInfo = new SessionInfo();
            sessionInfo.SetIsConnected(true);
            sessionInfo.SetToken(_clientSession.GetSessionToken());
            sessionInfo.UserId = userProfile?.UserID;
            sessionInfo.NetworkId = _vpnConnector.GetConnectedNetworkId();
            sessionInfo.SetIsEnabled(_vpnConnector.IsAutoLocation());
            // The protocol falls back to Ikev2 when there is no user profile.
            sessionInfo.SetProtocol(userProfile?.ProtocolType ?? ProtocolType.Ikev2);
            sessionInfo.SetTimestamp(DateTime.UtcNow);
            sessionInfo.SetProfile(userProfile);

            _preLoginStateStore.SaveState(sessionInfo);
            await VpnConnectedAsync();
        }

        /// <summary>
        /// Builds _lastError from TextEventArgs as "key: value", or from the args type name (for
        /// example "VPN connection failed with unexpected event args type: EventArgs"), then clears
        /// the store before firing VpnError.
        /// </summary>
        private async void HandleVpnConnectionFailed(object sender, EventArgs e)
        {
            _logger.Trace("[PLAP] HandleVpnConnectionFailed called - Sender: " +
                          (sender?.GetType()?.Name) + ", Args: " + e?.GetType()?.Name);
            if (e is TextEventArgs ex)
            {
                _logger.Warn("VPN connection failed. Error: " + ex.Key + ", Description: " +
                             ex.Value);
                SetLastError(new Exception($"{ex.Key}: {ex.Value}"));
            }
            else
            {
                string eventTypeName = e?.GetType()?.Name ?? "null";
                string errorMessage =
                    $"VPN connection failed with unexpected event args type: {eventTypeName}";
                _logger.Warn($"[PLAP] {errorMessage}");
                SetLastError(new Exception(errorMessage));
            }

            _preLoginStateStore.ClearState();
            await VpnErrorAsync(GetLastError());
        }
        #endregion


        #region on enter state handler

        /// <summary>
        /// Validates and starts authentication. It returns VpnConnected when a VPN is already up
        /// and the UI is running, returns AuthFailed when TenantId is empty, and otherwise starts
        /// the authorization service and returns null to wait for its callbacks.
        /// </summary>
        protected virtual Task<TriggerInstance> EnterAuthenticate()
        {
            _logger.Trace("[PLAP] OnEnterAuthenticateAsync started");

            // Both checks must hold; a connected VPN without a running UI still goes through the
            // full authentication flow.
            if (_vpnConnector.IsAlreadyConnected() && _serviceMonitorSvc.IsUiRunning())
            {
                _logger.Info("[PLAP] VPN already connected and UI is running, skipping auth flow");
                OnStatusUpdate(PlapStatus.VpnConnected,
                    PlapStatusHelpers.PlapStatusExtensions.GetDescription(PlapStatus.VpnConnected));
                // Raised here because the VpnConnected trigger leads to Idle, whose handler raises
                // no activity event.
                PlapActivityFinished?.Invoke();
                return Task.FromResult(new TriggerInstance
                {
                    Type = PreLoginTrigger.VpnConnected,
                });
            }

            if (_authorizationService == null)
            {
                _authorizationService =
                    new PreLoginAuthorization(_httpClientWrapper, this);
            }

            if (_authorizationService == null)
            {
                _logger.Trace("[PLAP] Setting LastError to InvalidOperationException for missing auth service");
                SetLastError(new InvalidOperationException("Authorization service not configured"));
                return Task.FromResult(new TriggerInstance
                {
                    Type = PreLoginTrigger.AuthFailed,
                    Param = GetLastError()
                });
            }

            // TenantId comes from the Start trigger; an empty value means the start arguments were
            // missing or already cleared.
            if (string.IsNullOrEmpty(_tenantId))
            {
                _logger.Trace("[PLAP] Setting LastError to InvalidOperationException for missing TenantId");
                SetLastError(new InvalidOperationException("TenantId not set"));
                return Task.FromResult(new TriggerInstance
                {
                    Type = PreLoginTrigger.AuthFailed,
                    Param = GetLastError()
                });
            }

            _logger.Trace("[PLAP] Creating new CancellationTokenSource for authentication");
            _authenticateCancellationTokenSource = new CancellationTokenSource();

            _logger.Trace("[PLAP] Sending status update: PLAP_AUTH_AUTHENTICATING");
            OnStatusUpdate(PlapStatus.Authenticating,
                PlapStatusHelpers.PlapStatusExtensions.GetDescription(PlapStatus.Authenticating));
            // Example: TenantId "acme" and environment "prod" give the workspace "acme.prod"; a
            // null environment gives "acme.".
            var workspaceUrl = _tenantId + "." + _currentEnvironment;
            _logger.Trace("[PLAP] Starting authorization service with workspace URL: " + workspaceUrl);
            // Not awaited; results come back through the OnAuthorization* callbacks on this
            // instance, and the token lets CancelAuthenticate stop the run.
            _authorizationService.StartAsync(workspaceUrl, _authBaseUrl, _hostBaseUrl,
                _authenticateCancellationTokenSource.Token);
            _logger.Trace("[PLAP] OnEnterAuthenticateAsync completed - returning null (no immediate trigger)");
            return Task.FromResult<TriggerInstance>(null);
        }


        /// <summary>
        /// Starts the client session with the id token and tenant captured earlier. Without a token
        /// it returns null and sends nothing, so Login waits until Stop, the only other way out of
        /// that state.
        /// </summary>
        protected virtual Task<TriggerInstance> EnterLogin()
        {
            _logger.Trace(
                $"[PLAP] OnEnterLoginAsync started - IdToken present: {!string.IsNullOrWhiteSpace(_idToken)}");

            if (string.IsNullOrWhiteSpace(_idToken))
            {
                _logger.Trace("[PLAP] OnEnterLoginAsync completed early - no IdToken");
                return Task.FromResult<TriggerInstance>(null);
            }

            _logger.Trace("[PLAP] Sending status update: PLAP_LOGIN_LOGIN");
            OnStatusUpdate(PlapStatus.Login,
                PlapStatusHelpers.PlapStatusExtensions.GetDescription(PlapStatus.Login));

            _logger.Trace("[PLAP] Subscribing to login events");
            SubscribeLoginEvents();
            try
            {
                _logger.Trace("[PLAP] Starting pre-login login service");
                // An exception here is logged and returned as LoginFailed, so the machine moves
                // to Error.
                _clientSession.Start(_idToken, _tenantId);
                _logger.Trace("[PLAP] Pre-login login service started successfully");
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "[PLAP] Exception in OnEnterLoginAsync");
                UnsubscribeLoginEvents();
                SetLastError(ex);
                return Task.FromResult(new TriggerInstance
                {
                    Type = PreLoginTrigger.LoginFailed,
                    Param = GetLastError()
                });
            }

            _logger.Trace("[PLAP] OnEnterLoginAsync completed - returning null (no immediate trigger)");
            return Task.FromResult<TriggerInstance>(null);
        }

        /// <summary>
        /// Starts the VPN connector and waits for its success or failure events; a null connector
        /// yields VpnError at once, which moves Vpn to Error.
        /// </summary>
        protected virtual Task<TriggerInstance> EnterVpn()
        {
            _logger.Trace("OnEnterVpnAsync started");

            if (_vpnConnector == null)
            {
                _logger.Trace("Setting LastError to InvalidOperationException for missing vpn service");
                SetLastError(new InvalidOperationException("Vpn service not configured"));
                return Task.FromResult(new TriggerInstance
                {
                    Type = PreLoginTrigger
                        .VpnError,
                    Param = GetLastError()
                });
            }

            _logger.Trace("Subscribing to VPN events");
            OnStatusUpdate(PlapStatus.VpnConnecting,
                PlapStatusHelpers.PlapStatusExtensions.GetDescription(PlapStatus.VpnConnecting));

            SubscribeVpnEvents();
            try
            {
                _logger.Trace("[PLAP] Starting pre-login VPN service");
                // As with login, a throw here is logged and returned as VpnError, so the machine
                // moves to Error.
                _vpnConnector.Start();
                _logger.Trace("[PLAP] Pre-login VPN service started successfully");
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "[PLAP] Exception in OnEnterVpnAsync");
                UnsubscribeVpnEvents();
                SetLastError(ex);
                return Task.FromResult(new TriggerInstance
                {
                    Type = PreLoginTrigger.VpnError,
                    Param = GetLastError()
                });
            }

            _logger.Trace("[PLAP] OnEnterVpnAsync completed - returning null (no immediate trigger)");
            return Task.FromResult<TriggerInstance>(null);
        }

        /// <summary>
        /// Reports the failure and clears all flow data, then returns null, so the machine stays in
        /// Error until a Start or Stop trigger.
        /// </summary>
        protected virtual Task<TriggerInstance> EnterError()
        {
            _logger.Trace(
                $"[PLAP] OnEnterErrorAsync started - LastErrorStatus: {_lastErrorStatus}, LastError: {GetLastError()?.Message}");

            // Send specific error
            var errorStatus = _lastErrorStatus == default(PlapStatus) ? PlapStatus.Error : _lastErrorStatus;
            _logger.Trace($"[PLAP] Sending error status update: {errorStatus}");
            // The status is sent before cleanup so the report still carries TenantId and the
            // _lastError message; the status description is used only when there is no error
            // message.
            OnStatusUpdate(errorStatus, GetLastError()?.Message ?? PlapStatusHelpers.PlapStatusExtensions.GetDescription(errorStatus));

            // Clear all transient data
            _logger.Trace("[PLAP] Calling cleanup from error state");
            _preLoginStateStore.ClearState();
            CleanupTransientData();

            _logger.Trace("[PLAP] OnEnterErrorAsync completed - returning null (no immediate trigger)");
            // Stay in Error state - manual retry required
            return Task.FromResult<TriggerInstance>(null);
        }

        protected virtual Task<TriggerInstance> EnterIdle()
        {
            _logger.Trace("[PLAP] Calling cleanup from idle state");

            // Clears only the fields; the store keeps any SessionInfo saved after a successful VPN
            // connection.
            CleanupTransientData();

            _logger.Trace("[PLAP] OnEnterIdleAsync completed - returning null (no immediate trigger)");
            return Task.FromResult<TriggerInstance>(null);
        }

        #endregion

        #region Helper

        /// <summary>
        /// Resets the start arguments, the id token and _lastError so the next run starts empty;
        /// _lastErrorStatus and the store are not touched here.
        /// </summary>
        private void CleanupTransientData()
        {
            _logger.Trace($"[PLAP] Clearing: " +
                          $"IdToken={!string.IsNullOrEmpty(_idToken)}, " +
                          $"TenantId={!string.IsNullOrEmpty(_tenantId)}, " +
                          $"AuthBaseUrl={!string.IsNullOrEmpty(_authBaseUrl)}, " +
                          $"HostBaseUrl={!string.IsNullOrEmpty(_hostBaseUrl)}, " +
                          $"Environment={!string.IsNullOrEmpty(_currentEnvironment)}, " +
                          $"LastError={GetLastError() != null}");

            _idToken = null;
            _tenantId = null;
            _authBaseUrl = null;
            _hostBaseUrl = null;
            _currentEnvironment = null;
            SetLastError(null);

            _logger.Trace("[PLAP] Cleanup completed - all transient data cleared");
        }

        /// <summary>
        /// Wraps a status and its text in a Status IPC message tagged with the current TenantId,
        /// which is null once CleanupTransientData has run.
        /// </summary>
        private void OnStatusUpdate(PlapStatus status, string message)
        {
            _logger.Trace($"[PLAP] OnStatusUpdate called - Status: {status}, Message: {message}");
            var payload = new PreLogonAuthModels.PlapResponses.PlapStatusReport()
            {
                Status = status,
                Message = message,
                TenantId = _tenantId
            };
            var sdpPayload = new PlapIpcMessage()
            {
                MessageType = PlapIpcMessageType.Status,
                MessagePayload = payload
            };
            _logger.Trace("[PLAP] Invoking SendMessageEvent with Status");
            SendMessageEvent?.Invoke(this, sdpPayload);
        }

        private void RaisePlapActivityFinished()
        {
            PlapActivityFinished?.Invoke();
        }

        #endregion

        /// <summary>
        /// Carries the four start values as the single parameter of the Start trigger until
        /// OnTriggerFired copies them into fields.
        /// </summary>
        private class PreLoginStartArgs
        {
            private string _authBaseUrl;
            private string _hostBaseUrl;
            private string _environment;

            public string TenantId { get; init; }

            public string GetAuthBaseUrl()
            {
                return _authBaseUrl;
            }

            public void SetAuthBaseUrl(string value)
            {
                _authBaseUrl = value;
            }

            public string GetHostBaseUrl()
            {
                return _hostBaseUrl;
            }

            public void SetHostBaseUrl(string value)
            {
                _hostBaseUrl = value;
            }

            public string GetEnvironment()
            {
                return _environment;
            }

            public void SetEnvironment(string value)
            {
                _environment = value;
            }
        }
    }
}
