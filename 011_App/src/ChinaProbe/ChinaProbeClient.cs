/*
 * Asks a set of probe endpoints, over certificate-pinned HTTPS, whether the connection appears to
 * come from China, and turns the JSON reply into a ProbeFirewallState. ProcessBatchAsync builds a
 * rotated URL list with BuildProbeUrls. It then calls ProbeOnceAsync for each URL once per
 * retry-schedule entry, returning the first usable result or else the last one. Each attempt runs
 * under its own timeout taken from the schedule. The shared HttpClient uses a handler from
 * CreateHandler whose TLS callback checks server certificates against the injected trust anchors.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace ChinaProbe
{
    public sealed class ChinaProbeClient : BatchProcessing.IBatchProcessor
    {
        /// <summary>
        /// Each entry is the timeout of one attempt, not a pause between attempts: no delay is
        /// awaited, so a failed attempt is retried at once with the next, longer limit.
        /// </summary>
        internal static readonly IReadOnlyList<TimeSpan> RetryDelays
            = new[] { TimeSpan.FromSeconds(7), TimeSpan.FromSeconds(15) };

        private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

        private readonly HttpClient httpClient;
        private readonly IReadOnlyList<TimeSpan> retrySchedule;
        /// <summary>
        /// Starts at -1 so the first Interlocked.Increment yields 0 and the first batch begins at
        /// endpoint 0.
        /// </summary>
        private int rotationCounter = -1;

        /// <summary>
        /// Probes over a client that accepts only servers chaining to the China probe's trust anchors.
        /// </summary>
        public ChinaProbeClient(DorlaTor.Core.Security.IChinaProbeTrustAnchors trustAnchors)
            : this(new HttpClient(CreateHandler(trustAnchors)), RetryDelays)
        {
        }

        private ChinaProbeClient(HttpClient client, IReadOnlyList<TimeSpan> retryDelays)
        {
            httpClient = client;
            // Per-attempt limits come from a linked CancellationTokenSource in ProbeOnceAsync, so
            // the client-wide timeout is disabled to keep it from cutting the longer 15-second
            // attempt short.
            httpClient.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
            // Caps the buffered response body at 64 KiB; a larger body makes GetAsync throw, and
            // that attempt becomes Inconclusive.
            httpClient.MaxResponseContentBufferSize = 65536L;
            // A null or empty list falls back to the default, so the schedule always has at least
            // one entry and totalAttempts is never zero.
            retrySchedule = retryDelays != null && retryDelays.Count > 0 ? retryDelays : RetryDelays;
        }

        // MARK: - Public API

        public async Task<ChinaProbe.Results.ProbeFirewallState> ProcessBatchAsync(
            IReadOnlyList<ProbeEndpoints.ProbeEndpoint> endpoints,
            CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            IReadOnlyList<string> probeUrls = BuildProbeUrls(endpoints);
            if (probeUrls.Count == 0)
            {
                Log.Warn("China probe has no endpoints; failing closed");
                // An empty endpoint list yields Inconclusive, never a verdict.
                return Inconclusive(TimeSpan.Zero);
            }

            IReadOnlyList<TimeSpan> schedule = retrySchedule;
            // For example, 3 endpoints with the default schedule give 6 attempts: 7 s then 15 s on
            // each endpoint in rotated order.
            int totalAttempts = probeUrls.Count * schedule.Count;
            ChinaProbe.Results.ProbeFirewallState lastResult = null;
            string lastFailure = null;
            int attemptNumber = 0;

            foreach (string url in probeUrls)
            {
                for (int i = 0; i < schedule.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    attemptNumber++;

                    (ChinaProbe.Results.ProbeFirewallState Result, string Failure) attempt =
                        await ProbeOnceAsync(url, schedule[i], attemptNumber, ct).ConfigureAwait(false);

                    lastResult = attempt.Result;
                    if (attempt.Failure != null)
                    {
                        // Keeps the most recent non-null failure reason, so a later success-shaped
                        // but unusable result does not erase why an earlier attempt failed.
                        lastFailure = attempt.Failure;
                    }

                    if (lastResult.IsUsable())
                    {
                        return lastResult;
                    }

                    if (attemptNumber < totalAttempts)
                    {
                        Log.Trace(
                            $"China probe attempt {attemptNumber}/{totalAttempts} non-definitive " +
                            $"({lastResult.State()}); retrying");
                    }
                }
            }

            // Reached only after every attempt ran; since the URL list and schedule are both
            // non-empty, lastResult is non-null here.
            Log.Warn(
                $"China probe exhausted {totalAttempts} attempts over {probeUrls.Count} endpoint(s); " +
                $"outcome={lastResult.State()}; lastFailure={lastFailure ?? "n/a"}");

            return lastResult;
        }

        // MARK: - Endpoint rotation

        private IReadOnlyList<string> BuildProbeUrls(IReadOnlyList<ProbeEndpoints.ProbeEndpoint> endpoints)
        {
            if (endpoints == null || endpoints.Count == 0)
            {
                return Array.Empty<string>();
            }

            // Masking with int.MaxValue keeps the index non-negative after the counter overflows
            // to int.MinValue. With 3 endpoints, the second call gives start 1 and the order 1, 2,
            // 0, spreading first attempts across endpoints.
            int start = (Interlocked.Increment(ref rotationCounter) & int.MaxValue) % endpoints.Count;
            var urls = new List<string>(endpoints.Count);
            for (int i = 0; i < endpoints.Count; i++)
            {
                urls.Add(endpoints[(start + i) % endpoints.Count].GetUri().ToString());
            }

            return urls;
        }

        // MARK: - Single attempt

        private async Task<(ChinaProbe.Results.ProbeFirewallState Result, string Failure)> ProbeOnceAsync(
            string probeUrl,
            TimeSpan attemptTimeout,
            int attemptNumber,
            CancellationToken ct)
        {
            // Linking to the caller's token lets one token carry both caller cancellation and this
            // attempt's timeout; the filters below tell the two apart.
            using var timeLimited = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeLimited.CancelAfter(attemptTimeout);

            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                using HttpResponseMessage response =
                    await httpClient.GetAsync(probeUrl, timeLimited.Token).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    Log.Trace($"China probe attempt {attemptNumber} HTTP {(int)response.StatusCode} (latencyMs={sw.ElapsedMilliseconds})");
                    // Any non-2xx status, including an unfollowed redirect, is treated as no
                    // answer rather than as a verdict.
                    return (Inconclusive(sw.Elapsed), $"HTTP {(int)response.StatusCode}");
                }

                string body = await response.Content.ReadAsStringAsync(timeLimited.Token).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(body))
                {
                    Log.Trace($"China probe attempt {attemptNumber} empty body (latencyMs={sw.ElapsedMilliseconds})");
                    return (Inconclusive(sw.Elapsed), "empty-body");
                }

                var parsed = Newtonsoft.Json.JsonConvert.DeserializeObject<ProbeResponse>(body);
                if (parsed == null)
                {
                    Log.Trace($"China probe attempt {attemptNumber} malformed JSON (latencyMs={sw.ElapsedMilliseconds})");
                    return (Inconclusive(sw.Elapsed), "malformed-json");
                }

                // A reply without the "china" field is not read as "not in China"; the nullable
                // bool keeps missing and false distinct.
                if (!parsed.InChina.HasValue)
                {
                    Log.Trace($"China probe attempt {attemptNumber} body carried no verdict " +
                                          $"(latencyMs={sw.ElapsedMilliseconds})");
                    return (Inconclusive(sw.Elapsed), "no-verdict");
                }

                // The reported IP is kept only when the helper accepts it as a routable public
                // IPv4 address; otherwise the exit IP stays null while the verdict still stands.
                string exitIp = DorlaTor.Core.WebApiInterface.GeoIpHelper.IsRoutablePublicIpv4(parsed.Ip)
                                    ? parsed.Ip
                                    : null;

                var result = new ChinaProbe.Results.ProbeFirewallState();
                result.SetState(parsed.InChina.Value
                    ? ChinaProbeResults.ApplyResult.InChina
                    : ChinaProbeResults.ApplyResult.NotInChina);
                result.SetExitIp(exitIp);
                result.SetLatency(sw.Elapsed);
                // A null failure reason marks success, so ProcessBatchAsync keeps its earlier
                // lastFailure.
                return (result, null);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only the caller's token triggers this filter; a cancellation from the attempt
                // timer alone falls through to the timeout handler below.
                throw; // caller asked us to stop; surface it
            }
            catch (OperationCanceledException e)
            {
                Log.Trace($"China probe attempt {attemptNumber} timed out: {e.Message} (latencyMs={sw.ElapsedMilliseconds})");
                return (Timeout(sw.Elapsed), "timeout");
            }
            catch (Exception e)
            {
                Log.Trace(e, $"China probe attempt {attemptNumber} failed (latencyMs={sw.ElapsedMilliseconds})");
                // Network, TLS-validation and JSON exceptions all end up here, and the exception
                // type name serves as the failure reason.
                return (Inconclusive(sw.Elapsed), e.GetType().Name);
            }
        }

        // MARK: - Handler

        internal static SocketsHttpHandler CreateHandler(DorlaTor.Core.Security.IChinaProbeTrustAnchors trustAnchors)
        {
            if (trustAnchors == null)
            {
                throw new ArgumentNullException(nameof(trustAnchors));
            }

            // A pooled connection lifetime of zero stops connections from being reused, so each
            // attempt opens a new connection and its certificate is validated again. Redirects are
            // not followed, and no proxy is used.
            return new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.Zero,
                AllowAutoRedirect = false,
                UseProxy = false,
                Proxy = null,
                SslOptions = new SslClientAuthenticationOptions
                {
                    RemoteCertificateValidationCallback = (sender, certificate, chain, errors) =>
                        ProbeTlsValidation.ProbeCertificateValidator.ValidateServerCertificate(
                            trustAnchors.GetAnchors(),
                            GetTargetHostName(sender),
                            certificate as X509Certificate2,
                            chain,
                            errors,
                            Log)
                }
            };
        }

        private static string GetTargetHostName(object sender)
        {
            // Returns null when the sender is not an SslStream.
            return (sender as SslStream)?.TargetHostName;
        }

        // MARK: - Helpers

        private static ChinaProbe.Results.ProbeFirewallState Timeout(TimeSpan elapsed)
        {
            var result = new ChinaProbe.Results.ProbeFirewallState();
            result.SetState(ChinaProbeResults.ApplyResult.Timeout);
            result.SetLatency(elapsed);
            return result;
        }

        private static ChinaProbe.Results.ProbeFirewallState Inconclusive(TimeSpan elapsed)
        {
            var result = new ChinaProbe.Results.ProbeFirewallState();
            result.SetState(ChinaProbeResults.ApplyResult.Inconclusive);
            result.SetLatency(elapsed);
            return result;
        }

        /// <summary>
        /// JSON reply shape; a body of the JSON literal null deserializes to null and is reported
        /// as malformed.
        /// </summary>
        private sealed class ProbeResponse
        {
            [Newtonsoft.Json.JsonProperty("china")]
            public bool? InChina { get; set; }

            [Newtonsoft.Json.JsonProperty("ip")]
            public string Ip { get; set; }
        }
    }
}
