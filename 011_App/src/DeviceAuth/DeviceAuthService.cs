/*
 * Implements the client side of an OAuth device authorization flow over HTTP: an optional tenant
 * lookup, a device code request, then repeated token polling until the user finishes, is refused
 * or the code expires. StartDeviceCode must run first, and its DeviceCodeResponse is passed to
 * PollDeviceCodeToken, which takes its device code, interval and lifetime from it. CheckTenant
 * builds its URI from ApiBaseUrl and the other two requests from AuthBaseUrl, so these properties
 * are set before the calls. Every request goes through the injected HttpSender, and every body is
 * read through ReadHttpContent. The two request methods report failure as null plus a log entry,
 * while polling also raises AuthFailed or TokenAcquired.
 */
using System.Net;
using Newtonsoft.Json;
using NLog;

namespace DeviceAuth;

internal class DeviceAuthService(HttpSender httpSender) : AuthServiceBase
{
    private readonly HttpSender _httpSender = httpSender;
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// gets or sets the API base URL
    /// </summary>
    public string? ApiBaseUrl { get; set; }

    /// <summary>
    /// gets or sets the auth base URL
    /// </summary>
    public string? AuthBaseUrl { get; set; }

    /// <summary>
    /// occurs when a token is acquired
    /// </summary>
    public event EventHandler? TokenAcquired;

    /// <summary>
    /// occurs when an error occurs
    /// </summary>
    public event EventHandler? AuthFailed;

    public async Task<TenantInfo?> CheckTenant(
        string tenantWorkspaceUrl,
        CancellationToken ct = default)
    {
        string uri = $"{ApiBaseUrl}/api/tenants/check?origin=https://{tenantWorkspaceUrl}";
        var response = await _httpSender.GetAsync(uri, ct);

        // A non-success status skips the body entirely, so null here covers three cases: bad
        // status, an unreadable body and invalid JSON.
        if (response.IsSuccessStatusCode)
        {
            var json = await ReadHttpContent(response, ct);

            if (json == null)
            {
                Logger.Error($"Failed to read tenant info response for url {tenantWorkspaceUrl}.");
                return null;
            }

            try
            {
                // Newtonsoft returns null for a body of literal "null", so callers can get null
                // without an error being logged.
                return JsonConvert.DeserializeObject<TenantInfo>(json);
            }
            catch (JsonException ex)
            {
                Logger.Error(ex, $"Failed to deserialize tenant info for url {tenantWorkspaceUrl}.");
                return null;
            }
        }

        Logger.Error($"Failed to get tenant info for url {tenantWorkspaceUrl}. status code = {response.StatusCode}");
        return null;
    }

    /// <summary>
    /// returns the device code response
    /// </summary>
    public async Task<DeviceCodeResponse?> StartDeviceCode(
        string clientId,
        string scope,
        CancellationToken ct = default)
    {
        string uri = $"{AuthBaseUrl}/oauth/device/code";
        // A form-encoded body with client_id and scope, which is the device authorization request
        // shape from RFC 8628.
        var content = new FormUrlEncodedContent([
            new KeyValuePair<string, string>(@"client_id", clientId),
            new KeyValuePair<string, string>(@"scope", scope)
        ]);

        var response = await _httpSender.PostAsync(uri, content, ct);

        if (response.IsSuccessStatusCode)
        {
            var json = await ReadHttpContent(response, ct);

            if (json == null)
            {
                Logger.Error("Failed to read start device code response content.");
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<DeviceCodeResponse>(json);
            }
            catch (JsonException ex)
            {
                Logger.Error(ex, "Failed to deserialize start device code response.");
                return null;
            }
        }

        Logger.Error($"Failed to get start device code data. status code = {response.StatusCode}");
        return null;
    }

    /// <summary>
    /// Makes a call to /token until the user completes the flow and returns the response
    /// Between calls we take the sleep from the startResponse
    /// </summary>
    public async Task<TokenPollResponse?> PollDeviceCodeToken(
        string clientId,
        DeviceCodeResponse start,
        CancellationToken ct = default)
    {
        string uri = $"{AuthBaseUrl}/oauth/token";
        // Sleep is read as whole seconds between polls: with a value of 5, each retried round
        // waits 5 seconds before the next POST.
        var sleepTimeInSeconds = TimeSpan.FromSeconds(start.Sleep);

        // The form content is built once and sent again on every polling round.
        var content = new FormUrlEncodedContent([
            new KeyValuePair<string, string>(@"grant_type", @"urn:ietf:params:oauth:grant-type:device_code"),
            new KeyValuePair<string, string>(@"device_code", start.DeviceCode),
            new KeyValuePair<string, string>(@"client_id", clientId)
        ]);

        // The deadline is fixed once, when the method is called. With ExpiresIn of 600, the loop
        // stops about ten minutes later, however many polls fit in that time.
        var timeoutEndAt = DateTime.Now.AddSeconds(start.ExpiresIn);
        var now = DateTime.Now;

        while (now < timeoutEndAt)
        {
            // Task.Delay below throws if the token is cancelled while it waits, so this event is
            // raised only when cancellation is already set at the start of a round.
            if (ct.IsCancellationRequested)
            {
                AuthFailed?.Invoke(this, new AuthErrorEventArgs { Error = "cancelled", ErrorDescription = @"Cancellation Token called" });
                return null;
            }

            var response = await _httpSender.PostAsync(uri, content, ct);
            // The body is read before the status is checked, because 403 responses carry the error
            // code that decides whether to keep polling.
            var responseContent = await ReadHttpContent(response, ct);
            TokenPollResponse? responseData = null;

            if (responseContent == null)
            {
                AuthFailed?.Invoke(this, new AuthErrorEventArgs { Error = "invalid_response", ErrorDescription = @"failed to read polling response content" });
                return null;
            }

            try
            {
                responseData = JsonConvert.DeserializeObject<TokenPollResponse>(responseContent);
            }
            catch (JsonException ex)
            {
                Logger.Error(ex, "Failed to deserialize polling response.");
                AuthFailed?.Invoke(this, new AuthErrorEventArgs { Error = "invalid_response", ErrorDescription = @"invalid polling response JSON" });
                return null;
            }

            if (responseData == null)
            {
                AuthFailed?.Invoke(this, new AuthErrorEventArgs { Error = "invalid_response", ErrorDescription = @"empty polling response" });
                return null;
            }

            // Only 200 ends the loop with a result. A 403 with authorization_pending, a 429 and
            // any other status all fall through to the delay and poll again; the default case
            // raises AuthFailed on each such round while polling continues.
            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    Logger.Debug($"Received {response.StatusCode}");
                    TokenAcquired?.Invoke(this, new TokenAcquiredEventArgs { Headers = responseData.Headers });
                    return responseData;

                case HttpStatusCode.Forbidden:
                    if (Forbidden(responseData))
                    {
                        AuthFailed?.Invoke(
                            this,
                            new AuthErrorEventArgs { Error = responseData.Error, ErrorDescription = responseData.ErrorDescription }
                        );
                        return null;
                    }
                    break;

                case HttpStatusCode.TooManyRequests:
                    Logger.Warn($"Received {response.StatusCode} Too Many Requests");
                    break;

                default:
                    Logger.Info($"Received {response.StatusCode}");
                    AuthFailed?.Invoke(
                        this,
                        new AuthErrorEventArgs { Error = response.StatusCode.ToString(), ErrorDescription = response.ReasonPhrase }
                    );
                    break;
            }

            // The same interval is used after every retried status, including 429.
            await Task.Delay(sleepTimeInSeconds, ct);
            response = null;
            now = DateTime.Now;
        }

        Logger.Info("Polling timed out, exiting");
        // Reached only when the deadline passes without a 200 or a terminal 403.
        AuthFailed?.Invoke(this, new AuthErrorEventArgs { Error = "timeout", ErrorDescription = @"polling timeout" });

        return null;
    }

    /// <summary>
    /// Returns true if the error is unrecoverable, false if it is the authorization is pending
    /// </summary>
    private static bool Forbidden(TokenPollResponse? responseData)
    {
        if (responseData == null)
        {
            Logger.Error("Forbidden response without body.");
            return true;
        }

        // Only authorization_pending lets polling continue. access_denied, expired_token,
        // invalid_grant and any unrecognised or null error code count as terminal and are logged
        // as errors.
        return responseData.Error switch
        {
            "access_denied" or "expired_token" or "invalid_grant" => Err($"Received 403 with error: {responseData.Error}."),
            "authorization_pending" => Info("Authorization is still pending."),
            _ => Err($"Unsupported error reason: {responseData.Error}")
        };

        // The local helpers let each switch arm log its message and produce the result in a single
        // expression.
        bool Err(string message)
        {
            Logger.Error(message);
            return true;
        }

        bool Info(string message)
        {
            Logger.Info(message);
            return false;
        }
    }

    /// <summary>
    /// caller is filled in with the calling method's name through CallerMemberName, so the log
    /// lines show which request failed.
    /// </summary>
    private static async Task<string?> ReadHttpContent(
        HttpResponseMessage response,
        CancellationToken ct,
        [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
    {
        try
        {
            return await response.Content.ReadAsStringAsync(ct);
        }
        catch (OperationCanceledException)
        {
            Logger.Info($"{caller}: operation was cancelled while reading HTTP content.");
            throw;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, $"{caller}: failed to read HTTP response content.");
            return null;
        }
    }
}
