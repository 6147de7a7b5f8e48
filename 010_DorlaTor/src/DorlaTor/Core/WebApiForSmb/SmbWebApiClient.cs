using DorlaTor.Core.Osquery;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.WebApiInterface;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DorlaTor.Core.WebApiForSmb
{
    /// <summary>
    /// Client of the SMB web API: SDP session creation and token refresh, logout, device and user
    /// registration, and the policy downloads (SWG rules, DPC bundle). JSON over HTTPS to the host
    /// the configuration names. A call that gets an error status or no answer throws
    /// <see cref="HttpClientException"/>.
    /// </summary>
    public class SmbWebApiClient : WebApi
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private static readonly HttpClient Http = new HttpClient();

        // The first wait before a retry; RequestOptions.BackoffRatio multiplies it when the backoff
        // is exponential.
        private const int FirstRetryDelayMs = 1000;

        private readonly string _host;

        public SmbWebApiClient(string host)
        {
            _host = host?.TrimEnd('/');
        }

        /// <summary>
        /// Creates an SDP session for a signed-in user: the auth's token is the identity token.
        /// </summary>
        public Session CreateSdpSession(SmbWebApiAuth auth)
        {
            return SendForSession("/api/v1/sdp/sessions", auth);
        }

        /// <summary>
        /// Creates an SDP session from an implicit (API-key) token.
        /// </summary>
        public Session CreateSdpSessionImplicit(SmbWebApiAuth auth)
        {
            return SendForSession("/api/v1/sdp/sessions/implicit", auth);
        }

        /// <summary>
        /// Renews the session's tokens with its refresh token. With throwsException false a
        /// failure is logged and null returned.
        /// </summary>
        public Session RefreshTokens(Session session, bool throwsException = true)
        {
            try
            {
                var body = new JObject { ["refreshToken"] = session.RefreshToken };
                string answer = Send(HttpMethod.Post, "/api/v1/sdp/sessions/refresh", session.AccessToken, body, null, CancellationToken.None);
                return Session.Parse(answer);
            }
            catch (Exception e) when (!throwsException)
            {
                Logger.Error(e, "Refreshing the SDP session tokens failed");
                return null;
            }
        }

        public override bool Logout(SmbWebApiAuth auth)
        {
            try
            {
                var body = new JObject { ["tenantId"] = auth.TenantId, ["deviceId"] = auth.DeviceId };
                Send(HttpMethod.Post, "/api/v1/sdp/sessions/logout", auth.Token, body, null, CancellationToken.None);
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e, "Logout failed");
                return false;
            }
        }

        public async Task<UserIdInfo> AssignUserToDeviceAsync(string tenantId, string deviceId, ActivationData activationData, CancellationToken cancellationToken)
        {
            string path = $"/api/v1/tenants/{Uri.EscapeDataString(tenantId)}/devices/{Uri.EscapeDataString(deviceId)}/user";
            using var request = CreateRequest(HttpMethod.Put, path, null, activationData);
            string answer = await SendOnceAsync(request, cancellationToken).ConfigureAwait(false);
            return JsonConvert.DeserializeObject<UserIdInfo>(answer);
        }

        /// <summary>
        /// Registers the device with its certificate request (PEM). The token is the user's SDP
        /// access token, or the tenant's token for a tenant registration, which also carries the
        /// activation data.
        /// </summary>
        public DeviceCertificate RegisterDevice(string token, string tenantId, string csrPem, ActivationData activationData, bool tenantRegistration)
        {
            var body = new JObject { ["csr"] = csrPem, ["tenantRegistration"] = tenantRegistration };
            if (activationData != null)
                body["activationData"] = JObject.FromObject(activationData);
            string answer = Send(HttpMethod.Post, $"/api/v1/tenants/{Uri.EscapeDataString(tenantId)}/devices", token, body, null, CancellationToken.None);
            return JsonConvert.DeserializeObject<DeviceCertificate>(answer);
        }

        /// <summary>
        /// Renews a registered device's certificate. No token is sent: the request is signed with
        /// the device's current private key (base64 signature over the request's PEM text).
        /// </summary>
        public DeviceCertificate RenewDeviceCertificate(string tenantId, string deviceId, string csrPem, string signature)
        {
            var body = new JObject { ["csr"] = csrPem, ["signature"] = signature };
            string path = $"/api/v1/tenants/{Uri.EscapeDataString(tenantId)}/devices/{Uri.EscapeDataString(deviceId)}/certificate";
            string answer = Send(HttpMethod.Post, path, null, body, null, CancellationToken.None);
            return JsonConvert.DeserializeObject<DeviceCertificate>(answer);
        }

        public ImplicitToken ObtainImpiclitToken(string tenantId, string email, string apiKey)
        {
            var body = new JObject { ["email"] = email, ["apiKey"] = apiKey };
            string answer = Send(HttpMethod.Post, $"/api/v1/tenants/{Uri.EscapeDataString(tenantId)}/implicit-token", null, body, null, CancellationToken.None);
            return JsonConvert.DeserializeObject<ImplicitToken>(answer);
        }

        /// <summary>
        /// Whether a web server answers over HTTPS within the timeout: the check that tells a
        /// trusted network by its server.
        /// </summary>
        public bool IsWebServerAvailable(string serverAddress, int timeoutMs, CancellationToken token, ref RequestOptions options)
        {
            string url = serverAddress.Contains("://") ? serverAddress : "https://" + serverAddress;
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(timeoutMs);
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                using var response = Http.Send(request, timeout.Token);
                return response.IsSuccessStatusCode;
            }
            catch (Exception e) when (e is HttpRequestException || (e is OperationCanceledException && !token.IsCancellationRequested))
            {
                Logger.Info("Web server " + serverAddress + " is not available: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Whether the backend's probe address can be reached (no captive portal or filtering in
        /// the way).
        /// </summary>
        public bool CanAccessProbeUri()
        {
            try
            {
                Send(HttpMethod.Get, "/api/v1/probe", null, null, null, CancellationToken.None);
                return true;
            }
            catch (HttpClientException e)
            {
                Logger.Info("Probe address is not reachable: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// The device's SWG policy, as the backend's JSON answer.
        /// </summary>
        public string GetSwgRules(string accessToken, string tenantId, string deviceId, string dnsServer)
        {
            string path = $"/api/v1/tenants/{Uri.EscapeDataString(tenantId)}/devices/{Uri.EscapeDataString(deviceId)}/swg/rules";
            if (!string.IsNullOrEmpty(dnsServer))
                path += "?dnsServer=" + Uri.EscapeDataString(dnsServer);
            return Send(HttpMethod.Get, path, accessToken, null, null, CancellationToken.None);
        }

        public DpcResponse GetDpcBundle(string accessToken, string tenantId, string deviceId, RequestOptions options = null)
        {
            string path = $"/api/v1/tenants/{Uri.EscapeDataString(tenantId)}/devices/{Uri.EscapeDataString(deviceId)}/dpc/bundle";
            return JsonConvert.DeserializeObject<DpcResponse>(Send(HttpMethod.Get, path, accessToken, null, options, CancellationToken.None));
        }

        public void UploadDpcCheckResults(string accessToken, string tenantId, string deviceId, object results, RequestOptions options = null)
        {
            string path = $"/api/v1/tenants/{Uri.EscapeDataString(tenantId)}/devices/{Uri.EscapeDataString(deviceId)}/dpc/results";
            Send(HttpMethod.Post, path, accessToken, results, options, CancellationToken.None);
        }

        /// <summary>
        /// The device's public address as the backend sees it.
        /// </summary>
        public GeoIpInfo GetGeoIpInfo(CancellationToken cancellationToken)
        {
            return JsonConvert.DeserializeObject<GeoIpInfo>(Send(HttpMethod.Get, "/api/v1/geoip", null, null, null, cancellationToken));
        }

        private Session SendForSession(string path, SmbWebApiAuth auth)
        {
            var body = new JObject { ["tenantId"] = auth.TenantId };
            if (!string.IsNullOrEmpty(auth.DeviceId))
                body["deviceId"] = auth.DeviceId;
            string answer = Send(HttpMethod.Post, path, auth.Token, body, null, CancellationToken.None);
            return Session.Parse(answer);
        }

        /// <summary>
        /// Sends one call, retried as the options say on no answer, 5xx and 429, and returns the
        /// answer's body.
        /// </summary>
        private string Send(HttpMethod method, string path, string bearerToken, object body, RequestOptions options, CancellationToken cancellationToken)
        {
            int retries = options?.NumRetries ?? 0;
            int delay = FirstRetryDelayMs;
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using var request = CreateRequest(method, path, bearerToken, body);
                    return SendOnceAsync(request, cancellationToken).GetAwaiter().GetResult();
                }
                catch (HttpClientException e) when (attempt < retries && IsRetryable(e))
                {
                    Logger.Warn($"{method} {path} failed ({e.Message}), retry {attempt + 1} of {retries} in {delay} ms");
                    Thread.Sleep(delay);
                    if (options.UseExponentialBackoff)
                        delay *= Math.Max(1, options.BackoffRatio);
                }
            }
        }

        private HttpRequestMessage CreateRequest(HttpMethod method, string path, string bearerToken, object body)
        {
            if (string.IsNullOrEmpty(_host))
                throw new InvalidOperationException("The web API host is not configured (WebApi.Host)");

            var request = new HttpRequestMessage(method, _host + path);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            if (!string.IsNullOrEmpty(bearerToken))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            return request;
        }

        private static async Task<string> SendOnceAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            HttpResponseMessage response;
            try
            {
                response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException e)
            {
                throw new HttpClientException($"{request.Method} {request.RequestUri.AbsolutePath}: no answer", e);
            }
            catch (TaskCanceledException e) when (!cancellationToken.IsCancellationRequested)
            {
                throw new HttpClientException($"{request.Method} {request.RequestUri.AbsolutePath}: timed out", e);
            }

            using (response)
            {
                string content = response.Content == null ? string.Empty : await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpClientException(response.StatusCode,
                        $"{request.Method} {request.RequestUri.AbsolutePath}: {(int)response.StatusCode} {ErrorMessageOf(content) ?? response.ReasonPhrase}");
                }

                return content;
            }
        }

        // The backend's error answer is {"message": "..."} (or {"error": "..."}).
        private static string ErrorMessageOf(string content)
        {
            try
            {
                var error = JObject.Parse(content);
                return (string)(error["message"] ?? error["error"]);
            }
            catch (JsonException)
            {
                return string.IsNullOrWhiteSpace(content) ? null : content;
            }
        }

        private static bool IsRetryable(HttpClientException e)
        {
            return e.NetworkIssue || (e.HttpStatus.HasValue && ((int)e.HttpStatus.Value >= 500 || e.HttpStatus.Value == HttpStatusCode.TooManyRequests));
        }
    }
}
