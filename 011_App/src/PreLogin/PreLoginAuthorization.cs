/*
 * Runs a device-authorization sign-in as a state machine. From Idle, a Start trigger carrying
 * three base URLs leads to a tenant lookup that yields a client id, then to a device-code request
 * whose verification data goes to the callbacks, then to polling until the user approves, the
 * server refuses or eight minutes pass. Each state's entry handler makes its HTTP call and returns
 * the next trigger, and OnTriggerFired copies that trigger's payload into the fields the following
 * handler reads, so those fields are the state the steps share. Any failure yields an Error
 * trigger with a code and message pair, which entering Error reports through
 * OnAuthorizationFailure. StartAsync is the public entry: it stops any run in progress, replaces
 * the linked cancellation source, then fires Start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Auth0.Api;
using Auth0.DeviceFlow;
using Auth0.Tokens;
using Authorization.Callbacks;
using DeviceAuthorization;
using Newtonsoft.Json;
using NLog;
using DorlaTor.Core.Http.Client;
using DorlaTor.Core.StateMachine;
using ApiResponse = ApiResponses.ApiResponse;

namespace PreLogin;

/// <summary>
/// States are AuthState values and triggers are DeviceAuthState values, as the transition table in
/// the constructor shows.
/// </summary>
public class PreLoginAuthorization
    : StateMachineBase2<AuthState, DeviceAuthState>
{
    // Request data
    private TripleValueRecords.TripleValueRecord _requestData;
    /// <summary>
    /// Stored by the DeviceCodeReceived trigger; polling reads its DeviceCode.
    /// </summary>
    private DeviceCodeResponse _deviceCodeResponse;
    /// <summary>
    /// Code and message pair stored by the Error trigger and reported by OnEnterErrorAsync.
    /// </summary>
    private PairValueRecords.PairValueRecord _errorRecord;

    /// <summary>
    /// Filled from the ClientIdReceived trigger and sent as client_id in both the device-code and
    /// polling requests.
    /// </summary>
    private string _clientId; // client id
    private readonly IHttpClientWrapper _httpClient;
    private readonly IAuthorizationCallbacks _authorizationCallbacks;
    /// <summary>
    /// Linked to the caller's token in StartAsync, and cancelled there when a new run replaces one
    /// still in progress.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;
    /// <summary>
    /// Token of the current source. Each handler copies it to a local on entry, so a running
    /// request keeps the token it started with even after StartAsync swaps in a new one.
    /// </summary>
    private CancellationToken _cancellationToken;

    /// <summary>
    /// Retry settings shared by every request of every instance. They are assigned once, in the
    /// static constructor at the end of the class.
    /// </summary>
    private static readonly HttpRetryOptions RetryOptions;
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Starts in Idle and registers the transition table. Every state except Error accepts Stop
    /// (back to Idle), Start (to TenantInfo, so a run can restart from any step) and Error. Each of
    /// those states also has one forward trigger; for example, ClientIdReceived moves TenantInfo to
    /// DeviceCode.
    /// </summary>
    public PreLoginAuthorization(IHttpClientWrapper httpClient, IAuthorizationCallbacks autenticationState)
        : base(AuthState.Idle)
    {
        Log.Trace("[PLAP][Authorization] PreLoginAuthorization initializing");
        _httpClient = httpClient;
        _authorizationCallbacks = autenticationState;
        
        Log.Trace("[PLAP][Authorization] Configuring state machine transitions");

        State(AuthState.Idle)
            .Transition(DeviceAuthState.Start, AuthState.TenantInfo)
            .Transition(DeviceAuthState.Stop, AuthState.Idle)
            .Transition(DeviceAuthState.Error, AuthState.Error);

        State(AuthState.TenantInfo)
            .Transition(DeviceAuthState.ClientIdReceived, AuthState.DeviceCode)
            .Transition(DeviceAuthState.Start, AuthState.TenantInfo)
            .Transition(DeviceAuthState.Stop, AuthState.Idle)
            .Transition(DeviceAuthState.Error, AuthState.Error);

        State(AuthState.DeviceCode)
            .Transition(DeviceAuthState.DeviceCodeReceived, AuthState.Polling)
            .Transition(DeviceAuthState.Start, AuthState.TenantInfo)
            .Transition(DeviceAuthState.Stop, AuthState.Idle)
            .Transition(DeviceAuthState.Error, AuthState.Error);

        // A successful poll ends the run back in Idle, whose handler does nothing further.
        State(AuthState.Polling)
            .Transition(DeviceAuthState.Stop, AuthState.Idle)
            .Transition(DeviceAuthState.Start, AuthState.TenantInfo)
            .Transition(DeviceAuthState.Error, AuthState.Error)
            .Transition(DeviceAuthState.PollingSucceeded, AuthState.Idle);

        // Error has no forward trigger, so only Stop or a new Start leaves it.
        State(AuthState.Error)
            .Transition(DeviceAuthState.Stop, AuthState.Idle)
            .Transition(DeviceAuthState.Start, AuthState.TenantInfo);
        
        Log.Trace("[PLAP][Authorization] PreLoginStateMachine initialized successfully in Idle state");
    }
    
    /// <summary>
    /// Runs the handler for the state being entered and returns the trigger it produces, such as
    /// DeviceCodeReceived from the device-code step. A null result, as from Idle and Error, names
    /// no next step, and a state missing from the switch also yields null.
    /// </summary>
    protected override async Task<TriggerInstance?> OnStateChanged(AuthState state)
    {
        Log.Trace($"[PLAP][Authorization] OnStateChanged called - Current State: {CurrentState}, New State: {state}");
        
        TriggerInstance? result = null;
        switch (state)
        {
            case AuthState.Idle:
                Log.Trace("[PLAP][Authorization] Entering Idle state handler");
                result = await OnEnterIdleAsync();
                break;
            case AuthState.TenantInfo:
                Log.Trace("[PLAP][Authorization] Entering TenantInfo state handler");
                result = await OnEnterTenantInfo();
                break;
            case AuthState.DeviceCode:
                Log.Trace("[PLAP][Authorization] Entering DeviceCode state handler");
                result = await OnEnterDeviceCode();
                break;
            case AuthState.Polling:
                Log.Trace("[PLAP][Authorization] Entering Polling state handler");
                result = await OnEnterPolling();
                break;
            case AuthState.Error:
                Log.Trace("[PLAP][Authorization] Entering Error state handler");
                result = await OnEnterErrorAsync();
                break;
        }
        
        Log.Trace($"[PLAP][Authorization] State handler completed for {state}, returning trigger: {result?.Type.ToString() ?? "null"}");
        return result;
    }

    /// <summary>
    /// Saves each trigger's payload in the field the next handler reads: Start keeps the URLs,
    /// ClientIdReceived the client id, DeviceCodeReceived the device-code response and Error the
    /// code and message pair. A payload of another type leaves the field with its previous value.
    /// The method returns true for every trigger.
    /// </summary>
    protected override bool OnTriggerFired(TriggerInstance triggerInstance)
    {
        Log.Trace($"[PLAP][Authorization] OnTriggerFired called - Trigger: {triggerInstance.Type}, Current State: {CurrentState}");
        
        bool result = true;
        switch (triggerInstance.Type)
        {
            case DeviceAuthState.Start:
                Log.Trace("[PLAP][Authorization] Processing Start trigger");
                if (triggerInstance.Param is TripleValueRecords.TripleValueRecord startData)
                {
                    _requestData = startData;
                }

                break;
            case DeviceAuthState.Stop:
                Log.Trace("[PLAP][Authorization] Processing Stop trigger");
                break;
            case DeviceAuthState.ClientIdReceived:
                Log.Trace("[PLAP][Authorization] Processing ClientIdReceived trigger");
                if (triggerInstance.Param is SingleValueRecords.SingleValueRecord clientIdData)
                {
                    _clientId = clientIdData.GetValue();
                }

                break;
            case DeviceAuthState.DeviceCodeReceived:
                Log.Trace("[PLAP][Authorization] Processing DeviceCodeReceived trigger");
                if (triggerInstance.Param is DeviceCodeResponse)
                {
                    _deviceCodeResponse = triggerInstance.Param as DeviceCodeResponse;
                }

                break;
            case DeviceAuthState.PollingSucceeded:
                Log.Trace("[PLAP][Authorization] Processing PollingSucceeded trigger");
                break;
            case DeviceAuthState.Error:
                Log.Trace("[PLAP][Authorization] Processing Error trigger");
                if (triggerInstance.Param is PairValueRecords.PairValueRecord)
                {
                    _errorRecord = triggerInstance.Param as PairValueRecords.PairValueRecord;
                }

                break;
        }
        
        Log.Trace($"[PLAP] Trigger {triggerInstance.Type} processed successfully, result: {result}");
        return result;
    }

    /// <summary>
    /// Maps the cancelled state to its own hook. Each hook only logs and returns a completed task,
    /// so nothing is rolled back.
    /// </summary>
    protected override Task OnStateChangeHandlerCancelled(AuthState state)
    {
        Log.Trace($"[PLAP][Authorization] OnStateChangeHandlerCancelled called for state: {state}");
        
        Task result = Task.CompletedTask;
        switch (state)
        {
            case AuthState.Idle:
                Log.Trace("[PLAP][Authorization] Cancelling Idle state");
                result = OnCancelIdle();
                break;
            case AuthState.TenantInfo:
                Log.Trace("[PLAP][Authorization] Cancelling TenantInfo state");
                result = OnCancelTenantInfo();
                break;
            case AuthState.DeviceCode:
                Log.Trace("[PLAP][Authorization] Cancelling DeviceCode state");
                result = OnCancelDeviceCode();
                break;
            case AuthState.Polling:
                Log.Trace("[PLAP][Authorization] Cancelling Polling state");
                result = OnCancelPolling();
                break;
            case AuthState.Error:
                Log.Trace("[PLAP][Authorization] Cancelling Error state");
                result = OnCancelError();
                break;
        }
        
        Log.Trace($"[PLAP] Cancellation handled for state: {state}");
        return result;
    }

    /// <summary>
    /// Idle does no work and returns null, so the machine rests here until the next Start.
    /// </summary>
    private Task<TriggerInstance?> OnEnterIdleAsync()
    {
        Log.Trace($"[PLAP][Authorization] OnEnterIdleAsync called");
        
        return Task.FromResult((TriggerInstance?)null);
    }

    /// <summary>
    /// Asks the host API for the tenant behind the workspace. It returns ClientIdReceived with the
    /// client id, or Error with a code chosen by how the call failed.
    /// </summary>
    private async Task<TriggerInstance?> OnEnterTenantInfo()
    {
        Log.Trace("[PLAP][Authorization] OnEnterTenantInfo called");
        
        var ct = _cancellationToken;
        var url = $"{_requestData.GetThirdValue()}/api/tenants/check?origin=https://{_requestData.GetFirstValue()}";

        HttpResponseMessage? response;
        try
        {
            response = await _httpClient.SendAsync(HttpMethod.Get, url, null, ct, RetryOptions).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Reached only when our own token was cancelled. A TaskCanceledException without that
            // cancellation falls to the next clause and counts as a network failure; other
            // exceptions propagate.
            return new TriggerInstance { Type = DeviceAuthState.Error, Param = CreateErrorRecord(
                "cancelled",
                DeviceFlowErrors.DeviceFlowErrorMessages.GetErrorMessage("cancelled")) };
        }
        catch (Exception ex) when (IsHttpException(ex))
        {
            Log.Warn(ex, $"[PLAP][Authorization] Network error while getting tenant info for url {_requestData.GetFirstValue()}");

            return new TriggerInstance { Type = DeviceAuthState.Error, Param = CreateErrorRecord(
                "network_unavailable",
                DeviceFlowErrors.DeviceFlowErrorMessages.GetErrorMessage("network_unavailable")) };
        }

        // Disposes the response on every exit from this block, including the early returns.
        using (response)
        {
            if (response is { IsSuccessStatusCode: true })
            {
                // A read failure returns null and becomes invalid_response. A cancellation during
                // the read is rethrown by ReadContentAndLogAsync and leaves this handler as an
                // exception.
                var json = await ReadContentAndLogAsync(response).ConfigureAwait(false);
                if (json is null)
                {
                    Log.Error($"Failed to read tenant info response for url {_requestData.GetFirstValue()}.");
                    return new TriggerInstance { Type = DeviceAuthState.Error, Param = CreateErrorRecord(
                        "invalid_response",
                        DeviceFlowErrors.DeviceFlowErrorMessages.GetErrorMessage("invalid_response")) };
                }

                try
                {
                    var data = JsonConvert.DeserializeObject<ApiResponse>(json);
                    var tenantResponse = data.Data;
                    // Null-conditional access means a missing data or tenant object gives a null
                    // client id, which is handled like an empty one.
                    var clientId = tenantResponse?.Tenant?.ClientId;

                    // A whitespace-only id counts as missing; only a non-blank id moves the
                    // machine on to DeviceCode.
                    if (!string.IsNullOrWhiteSpace(clientId))
                    {
                        Log.Trace($"Tenant info retrieved successfully for url {_requestData.GetFirstValue()}, ClientId: {clientId}");
                        var clientIdRecord = new SingleValueRecords.SingleValueRecord();
                        clientIdRecord.SetValue(clientId);
                        return new TriggerInstance { Type = DeviceAuthState.ClientIdReceived, Param = clientIdRecord };
                    }
                    Log.Error($"ClientId is null/empty in tenant info for url {_requestData.GetFirstValue()}.");
                    return new TriggerInstance { Type = DeviceAuthState.Error, Param = CreateErrorRecord(
                        "invalid_response",
                        DeviceFlowErrors.DeviceFlowErrorMessages.GetErrorMessage("invalid_response")) };
                    
                }
                catch (JsonException ex)
                {
                    Log.Error(ex, $"Failed to deserialize tenant info for url {_requestData.GetFirstValue()}.");

                    return new TriggerInstance { Type = DeviceAuthState.Error, Param = CreateErrorRecord(
                        "parsing_error",
                        DeviceFlowErrors.DeviceFlowErrorMessages.GetErrorMessage("parsing_error")) };
                }
            }
            // For a non-2xx status, 408, 429 and 500 through 505 are reported as
            // network_unavailable (for example 503); any other, such as 404, is reported as
            // invalid_response.
            Log.Error($"Failed to get tenant info for url {_requestData.GetFirstValue()}. status code = {response.StatusCode}");

            return new TriggerInstance { Type = DeviceAuthState.Error, Param = CreateErrorRecord(
                IsTransientStatusCode(response.StatusCode) ? "network_unavailable" : "invalid_response",
                IsTransientStatusCode(response.StatusCode) ? DeviceFlowErrors.DeviceFlowErrorMessages.GetErrorMessage("network_unavailable") : DeviceFlowErrors.DeviceFlowErrorMessages.GetErrorMessage("invalid_response")) };
        }
    }

    /// <summary>
    /// Requests a device code from the auth API with the stored client id and scope openid. It
    /// passes the verification details to the callbacks, then returns DeviceCodeReceived with the
    /// parsed response for the polling step.
    /// </summary>
    private async Task<TriggerInstance?> OnEnterDeviceCode()
    {
        Log.Trace("[PLAP][Authorization] OnEnterDeviceCode called");
        
        var ct = _cancellationToken;
        // Uses the second start value, the auth API base, whereas the tenant lookup uses the
        // third.
        var url = $"{_requestData.GetSecondValue()}/oauth/device/code";

        var bodyPairs = new[]
        {
            new KeyValuePair<string, string>("client_id", _clientId),
            new KeyValuePair<string, string>("scope", "openid")
        };

        // The form body is disposed when the method returns, after the request has completed.
        using var body = new FormUrlEncodedContent(bodyPairs);

        HttpResponseMessage? response;
        try
        {
            response = await _httpClient.SendAsync(HttpMethod.Post, url, body, ct, RetryOptions);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return new TriggerInstance { Type = DeviceAuthState.Error, Param = CreateErrorRecord(
                "cancelled",
                DeviceFlowErrors.DeviceFlowErrorMessages.GetErrorMessage("cancelled")) };
        }
        catch (Exception ex) when (IsHttpException(ex))
        {
            Log.Warn(ex, "[PLAP][Authorization] Network error while starting device code");

            return new TriggerInstance { Type = DeviceAuthState.Error, Param = CreateErrorRecord(
                "network_unavailable",
                DeviceFlowErrors.DeviceFlowErrorMessages.GetErrorMessage("network_unavailable")) };
        }

        using (response)
        {
            if (response is { IsSuccessStatusCode: true })
            {
                var json = await ReadContentAndLogAsync(response).ConfigureAwait(false);
                if (json is null)
                {
                    Log.Error("Failed to read start device code response content.");
                    return new TriggerInstance { Type = DeviceAuthState.Error, Param = CreateErrorRecord(
                        "invalid_response",
                        DeviceFlowErrors.DeviceFlowErrorMessages.GetErrorMessage("invalid_response")) };
                }

                try
                {
                    var data = JsonConvert.DeserializeObject<DeviceCodeResponse>(json);
                    // Expiry is in Unix milliseconds: with ExpiresIn 900, the value is now plus
                    // 900 * 1000 = 900000 ms. The 1000L literal makes the product a long, so a
                    // large ExpiresIn cannot overflow int.
                    var expiresAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + data.ExpiresIn * 1000L;
                    // Holder order: first the complete verification URI, second the expiry as a
                    // decimal string, third the device code.
                    var verification = new TripleValueModels.TripleValueHolder();
                    verification.SetFirstValue(data.VerificationUriComplete);
                    verification.SetSecondValue(expiresAt.ToString());
                    verification.SetThirdValue(data.DeviceCode);
                    // The callback fires before this method returns the trigger that leads to
                    // Polling.
                    _authorizationCallbacks.OnAuthorizationVerificationReceived(verification);
                    return new TriggerInstance { Type = DeviceAuthState.DeviceCodeReceived, Param = data };
                }
                catch (JsonException ex)
                {
                    Log.Error(ex, "Failed to deserialize start device code response.");

                    return new TriggerInstance { Type = DeviceAuthState.Error, Param = CreateErrorRecord(
                        "parsing_error",
                        DeviceFlowErrors.DeviceFlowErrorMessages.GetErrorMessage("parsing_error")) };
                }
            }
            // Unlike the tenant step, a non-transient status is reported with its enum name as the
            // code, such as BadRequest for 400. The message is the reason phrase, which can be
            // null.
            Log.Error($"Failed to get start device code data. status code = {response.StatusCode}");

            return new TriggerInstance { Type = DeviceAuthState.Error, Param = CreateErrorRecord(
                IsTransientStatusCode(response.StatusCode) ? "network_unavailable" : response.StatusCode.ToString(),
                IsTransientStatusCode(response.StatusCode) ? DeviceFlowErrors.DeviceFlowErrorMessages.GetErrorMessage("network_unavailable") : response.ReasonPhrase) };
        }
    }

    /// <summary>
    /// Polls the auth API about once a second for up to eight minutes. A 2xx ends with
    /// PollingSucceeded, and a 403 whose error is authorization_pending keeps polling. Transient
    /// failures are noted and retried; anything else ends with Error.
    /// </summary>
    private async Task<TriggerInstance?> OnEnterPolling()
    {
        Log.Trace("[PLAP][Authorization] OnEnterAuthenticationPhase called");
        
        var ct = _cancellationToken;
        // The form carries the client id, the device code from the DeviceCodeReceived payload and
        // the device_code grant type.
        var url = $"{_requestData.GetSecondValue()}/oauth/device/ispolling2";
        // Pause after each pending or transient attempt. It adds to the request time, so the real
        // rate is below one request per second.
        var timeoutStep = TimeSpan.FromSeconds(1);
        // Overall budget of eight minutes measured by the stopwatch; it does not depend on the
        // expiry sent to the callbacks.
        var timer = new TimeSpan(0, 8, 0);
        var pollPairs = new[]
        {
            new KeyValuePair<string, string>("client_id", _clientId),
            new KeyValuePair<string, string>("device_code", _deviceCodeResponse.DeviceCode),
            new KeyValuePair<string, string>("grant_type", "urn:ietf:params:oauth:grant-type:device_code")
        };

        using var pollBody = new FormUrlEncodedContent(pollPairs);

        var sw = Stopwatch.StartNew();
        // Set by any network exception or transient status and never cleared, so a single early
        // failure turns a later timeout into network_unavailable.
        var transientFailureSeen = false;
        // Last transient failure, kept only so it can be logged with the timeout.
        Exception? transientError = null;

        // The time check comes before each request, so an attempt begun just before eight minutes
        // can finish after it.
        while (sw.Elapsed < timer)
        {
            HttpResponseMessage? response;
            try
            {
                response = await _httpClient.SendAsync(HttpMethod.Post, url, pollBody, ct, RetryOptions).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return new TriggerInstance { Type = DeviceAuthState.Error, Param = CreateErrorRecord(
                    "cancelled",
                    DeviceFlowErrors.DeviceFlowErrorMessages.GetErrorMessage("cancelled")) };
            }
            catch (Exception ex) when (IsHttpException(ex))
            {
                transientFailureSeen = true;
                transientError = ex;
                Log.Warn(ex, $"[PLAP][Authorization] Transient network error while polling device authorization. Elapsed={sw.Elapsed}");
                // This delay sits outside the try, so cancelling the token during it throws out of
                // the handler instead of returning a cancelled Error.
                await Task.Delay(timeoutStep, ct).ConfigureAwait(false);
                continue;
            }

            // The finally disposes each response before the next attempt or the return.
            try
            {
                if (response is { IsSuccessStatusCode: true })
                {
                    Log.Trace("[PLAP] Polling request succeeded");
                    return new TriggerInstance { Type = DeviceAuthState.PollingSucceeded };
                }

                // For a 403, the JSON body's error field decides whether to keep polling or stop.
                if (response is { StatusCode: System.Net.HttpStatusCode.Forbidden })
                {
                    var jsonContent = await ReadContentAndLogAsync(response).ConfigureAwait(false);

                    if (jsonContent is null)
                    {
                        // An unreadable 403 body is reported as parsing_error, whereas the same
                        // read failure after a 2xx in the earlier steps is invalid_response.
                        return new TriggerInstance { Type = DeviceAuthState.Error, Param = CreateErrorRecord(
                            "parsing_error",
                            DeviceFlowErrors.DeviceFlowErrorMessages.GetErrorMessage("parsing_error")) };
                    }

                    // A body that is not valid JSON is reported as a parsing error. A body of JSON
                    // null gives a null errorData, which IsPollingError treats as a failure.
                    TokenResponse? errorData;
                    try
                    {
                        errorData = JsonConvert.DeserializeObject<TokenResponse>(jsonContent);
                    }
                    catch (JsonException ex)
                    {
                        Log.Error(ex, "Failed to deserialize polling error response.");

                        return new TriggerInstance { Type = DeviceAuthState.Error, Param = CreateErrorRecord(
                            "parsing_error",
                            DeviceFlowErrors.DeviceFlowErrorMessages.GetErrorMessage("parsing_error")) };
                    }

                    // Only authorization_pending returns false here, meaning wait one step and
                    // poll again.
                    if (!IsPollingError(errorData))
                    {
                        await Task.Delay(timeoutStep, ct).ConfigureAwait(false);
                        continue;
                    }

                    // A null errorData and a null Error field both become unknown_error.
                    var error = errorData?.Error ?? "unknown_error";
                    Log.Warn("[PLAP] Polling failed with non-transient error, transitioning to Error state");
                    return new TriggerInstance { Type = DeviceAuthState.Error,
                        Param = CreateErrorRecord(
                            error,
                            DeviceFlowErrors.DeviceFlowErrorMessages.GetErrorMessage(error))
                    };
                }

                // A null response maps to status 0, which is not transient and falls through to
                // the generic error below.
                if (IsTransientStatusCode(response?.StatusCode ?? 0))
                {
                    transientFailureSeen = true;
                    transientError = new HttpRequestException($"Polling returned transient status code {response?.StatusCode}.");
                    Log.Warn($"[PLAP][Authorization] Transient polling status {response?.StatusCode}. Elapsed={sw.Elapsed}");
                    await Task.Delay(timeoutStep, ct).ConfigureAwait(false);
                    continue;
                }

                // Any other status, such as 400 or 401, ends polling with its enum name and reason
                // phrase.
                return new TriggerInstance { Type = DeviceAuthState.Error,
                    Param = CreateErrorRecord(
                        response?.StatusCode.ToString() ?? "unknown_error",
                        response?.ReasonPhrase ?? "unknown_error")
                };
            }
            finally
            {
                response?.Dispose();
            }
        }

        Log.Warn("[PLAP][Authorization] Polling timeout reached, transitioning to Error state");

        if (transientFailureSeen)
        {
            Log.Warn(transientError, $"[PLAP][Authorization] Polling timeout after transient failures. Elapsed={sw.Elapsed}");
        }

        // Without transient failures, the code is timeout but the message comes from
        // polling_failed. With them, both come from network_unavailable.
        return new TriggerInstance { Type = DeviceAuthState.Error,
            Param = CreateErrorRecord(
                transientFailureSeen ? "network_unavailable" : "timeout",
                transientFailureSeen
                    ? DeviceFlowErrors.DeviceFlowErrorMessages.GetErrorMessage("network_unavailable")
                    : DeviceFlowErrors.DeviceFlowErrorMessages.GetErrorMessage("polling_failed"))
        };
    }

    /// <summary>
    /// Copies the stored error pair into a holder for OnAuthorizationFailure and returns null,
    /// leaving the machine in Error until Start or Stop.
    /// </summary>
    private Task<TriggerInstance?> OnEnterErrorAsync()
    {
        Log.Trace("[PLAP][Authorization] OnEnterErrorAsync called");
        
        var callbacks = _authorizationCallbacks;
        var failure = new PairValueModels.PairValueHolder();
        failure.SetFirstValue(_errorRecord.GetFirstValue());
        failure.SetSecondValue(_errorRecord.GetSecondValue());
        callbacks.OnAuthorizationFailure(failure);
        
        return Task.FromResult((TriggerInstance?)null);
    }

    /// <summary>
    /// The per-state cancel hooks from here on only log.
    /// </summary>
    private Task OnCancelIdle()
    {
        Log.Trace("[PLAP][Authorization] OnCancelIdle called");
        
        return Task.CompletedTask;
    }

    private Task OnCancelTenantInfo()
    {
        Log.Trace("[PLAP][Authorization] OnCancelTenantInfo called");
        
        return Task.CompletedTask;
    }

    private Task OnCancelDeviceCode()
    {
        Log.Trace("[PLAP][Authorization] OnCancelDeviceCode called");
        
        return Task.CompletedTask;
    }

    private Task OnCancelPolling()
    {
        Log.Trace("[PLAP][Authorization] OnCancelPolling called");
        
        return Task.CompletedTask;
    }

    private Task OnCancelError()
    {
        Log.Trace("[PLAP][Authorization] OnCancelError called");
        
        return Task.CompletedTask;
    }

    /// <summary>
    /// Begins a new sign-in run; calling it during a run abandons that run first.
    /// </summary>
    public async Task StartAsync(
        string tenantWorkspaceUrl,
        string webApiAuthBaseUrl,
        string webApiHostBaseUrl,
        CancellationToken ct = default)
    {
        // Outside Idle, the running handler's token is cancelled before Stop fires, so its pending
        // request ends and the machine returns to Idle.
        if (CurrentState != AuthState.Idle)
        {
            _cancellationTokenSource?.Cancel();
            
            await TriggerStateChange(DeviceAuthState.Stop).ConfigureAwait(false);
        }

        // The old source is disposed only after Stop has been awaited. The new one is linked, so
        // either the caller's ct or a later StartAsync can stop this run.
        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Set before Start fires, so the handlers of this run copy the new token.
        _cancellationToken = _cancellationTokenSource.Token;
        var startData = new TripleValueRecords.TripleValueRecord();
        startData.SetFirstValue(tenantWorkspaceUrl);
        startData.SetSecondValue(webApiAuthBaseUrl);
        startData.SetThirdValue(webApiHostBaseUrl);
        // The three URLs travel as the Start payload and are stored by OnTriggerFired for the
        // handlers.
        await TriggerStateChange(DeviceAuthState.Start, startData);
    }

    /// <summary>
    /// Reads the body as a string using the current token. Cancellation is logged and rethrown; any
    /// other read failure is logged and returns null, which callers turn into an Error trigger.
    /// caller receives the calling method's name for the logs.
    /// </summary>
    private async Task<string?> ReadContentAndLogAsync(HttpResponseMessage response,[System.Runtime.CompilerServices.CallerMemberName] string caller = "")
    {
        var ct = _cancellationToken;
        try
        {
            return await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            Log.Warn($"{caller}: operation was cancelled while reading HTTP content");
            throw;
        }
        catch (Exception ex)
        {
            Log.Error(ex, $"{caller}: failed to read HTTP response content");
            return null;
        }
    }

    /// <summary>
    /// First value is the error code, second the message; the message may be null, for example when
    /// the reason phrase is missing.
    /// </summary>
    private static PairValueRecords.PairValueRecord CreateErrorRecord(string error, string? description)
    {
        var record = new PairValueRecords.PairValueRecord();
        record.SetFirstValue(error);
        record.SetSecondValue(description);
        return record;
    }

    /// <summary>
    /// Checked after the cancellation clause, so a TaskCanceledException here did not come from our
    /// token and is treated as a network failure, such as a client-side timeout.
    /// </summary>
    private static bool IsHttpException(Exception ex) => ex is HttpRequestException or TaskCanceledException;
    
    /// <summary>
    /// Transient means 408, 429 or 500 through 505 inclusive: 504 is transient, while 511 and 404
    /// are not.
    /// </summary>
    private static bool IsTransientStatusCode(System.Net.HttpStatusCode statusCode)
            => statusCode == System.Net.HttpStatusCode.RequestTimeout
                || statusCode == System.Net.HttpStatusCode.TooManyRequests
                || (int)statusCode >= 500 && (int)statusCode <= 505;
        
        /// <summary>
        /// Returns true when polling should stop with an error, and false only for
        /// authorization_pending. A null object, access_denied, expired_token, invalid_request and
        /// any other error string, including a null Error, all return true.
        /// </summary>
        private static bool IsPollingError(TokenResponse? errorData)
        {
            if (errorData is null)
            {
                Log.Error("Forbidden response without body.");
                return true;
            }

            switch (errorData.Error)
            {
                case "access_denied":
                case "expired_token":
                case "invalid_request":
                    Log.Error("Received 403 with error: " + errorData.Error + ".");
                    return true;
                case "authorization_pending":
                    Log.Trace("Authorization is still pending.");
                    return false;
                default:
                    Log.Error("Unsupported error reason: " + errorData.Error);
                    return true;
            }
        }

    /// <summary>
    /// Runs once, before the class is first used. It sets four retries with exponential backoff,
    /// ratio 2 and a 1-second base wait; these options are passed unchanged to every SendAsync call
    /// in this class.
    /// </summary>
    static PreLoginAuthorization()
    {
        RetryOptions = new HttpRetryOptions
        {
            NumRetries = 4,
            UseExponentialBackoff = true,
            BackoffRatio = 2, 
            WaitBetweenRetries = TimeSpan.FromSeconds(1)
        };
    }
}
