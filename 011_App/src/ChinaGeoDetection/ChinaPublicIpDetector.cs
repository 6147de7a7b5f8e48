/*
 * Decides whether the public exit address is in Mainland China by running a firewall probe through
 * a guarded route. It serves concurrent callers from one shared probe pass and a short-lived
 * cached verdict. DetectAsync checks the license and returns a copy of a fresh cached verdict.
 * Otherwise it starts the single pass through DetectOnceAsync or awaits the pass already running,
 * and retries once when a pass is discarded for a network or routing change. DetectOnceAsync waits
 * out the failure backoff, probes, re-checks the route and hands the verdict to
 * TryRememberLastResult, which publishes it only if the network generation captured before the
 * probe is still current. OnNetworkChanged, InvalidateAddress and ShouldRefresh bump generations
 * or drop cached state so later passes re-measure, and one lock guards all shared fields.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using BatchProcessing;
using ChinaDetection;
using ChinaGeo;
using ChinaLicensing;
using ChinaLocation;
using ChinaProbe.Results;
using ChinaProbe.Routing;
using ChinaProbe.State;
using NLog;
using Profiles.Catalog;
using ApplyResult = global::ChinaProbeResults.ApplyResult;
using ProbeFirewallState = global::ChinaProbe.Results.ProbeFirewallState;

namespace ChinaGeoDetection
{
    /// <summary>
    /// Detects whether the client's public IP lies in Mainland China. Keeps the
    /// last definitive result for a short time, shares one in-flight probe
    /// between callers and backs off after consecutive failed probes.
    /// </summary>
    public sealed class ChinaPublicIpDetector : ChinaGeoDetector
    {
        /// <summary>
        /// Times are milliseconds compared against differences of Clock readings; a stored verdict
        /// is served for 60 s.
        /// </summary>
        private const long ResultLifetimeMs = 60000L;
        /// <summary>
        /// ShouldRefresh stays quiet for 10 minutes after a refresh started on the current address
        /// generation, even if that probe produced no address.
        /// </summary>
        private const long RefreshInProgressMs = 600000L;
        /// <summary>
        /// A recorded address counts as aged one hour after it was measured, and ShouldRefresh then
        /// reports a refresh due.
        /// </summary>
        private const long AddressMaxAgeMs = 3600000L;
        /// <summary>
        /// Backoff doubles from 15 s per extra consecutive failure: 1 failure waits 15000 ms and 2
        /// wait 30000 ms, each less the time since the last attempt.
        /// </summary>
        private const long BaseBackoffMs = 15000L;
        private const long MaxBackoffMs = 60000L;
        /// <summary>
        /// Caps the shift so 15000 &lt;&lt; shift stays at or below 3,840,000 before the 60 s cap
        /// applies; any shift of 2 or more already yields 60000.
        /// </summary>
        private const int MaxBackoffShift = 8;
        /// <summary>
        /// A caller runs at most two passes, and the second follows only a pass whose reason
        /// IsRetryableResult accepts.
        /// </summary>
        private const int MaxDetectionAttempts = 2;

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly ChinaLicenseState _chinaLicenseState;
        private readonly IBatchProcessor _probeClient;
        private readonly ProbeRouteGuard _routeGuard;
        /// <summary>
        /// Guards every mutable field below, including _activeProbe; no code awaits while holding
        /// it.
        /// </summary>
        private readonly object _syncRoot = new();

        /// <summary>
        /// The most recent definitive probe result, without its probe IP.
        /// <c>null</c> until a probe succeeds, after a network change, or once it expired.
        /// </summary>
        private ChinaDetectionResult _lastResult;

        /// <summary>The public IP measured on the current network; <c>null</c> when unknown.</summary>
        private string _cachedAddress;

        private long _lastResultTickCount;
        /// <summary>
        /// Bumped only by OnNetworkChanged; a pass whose captured value differs at publish time is
        /// dropped as stale-network.
        /// </summary>
        private long _networkRefreshGeneration;
        /// <summary>
        /// Bumped by both OnNetworkChanged and InvalidateAddress; decides whether a pass may record
        /// its address and whether a pending or started refresh still applies.
        /// </summary>
        private long _localEndpointGeneration;
        /// <summary>
        /// Clock time of the last recorded address, compared with AddressMaxAgeMs in ShouldRefresh.
        /// </summary>
        private long _addressMeasuredTickCount;
        /// <summary>
        /// Starts at -1 so it cannot match the live generation, which starts at 0 and only grows,
        /// until an address is recorded.
        /// </summary>
        private long _measuredLocalEndpointGeneration = -1;
        /// <summary>
        /// Set with the generation below by ConsumeRefreshPending; the -1 start likewise keeps the
        /// in-progress window closed until a refresh really starts.
        /// </summary>
        private long _refreshStartedTickCount;
        private long _refreshStartedLocalEndpointGeneration = -1;

        /// <summary>
        /// A re-probe is overdue. Set by <see cref="ShouldRefresh"/> and cleared when
        /// the next probe starts or measures the address.
        /// </summary>
        private bool _refreshPending;

        /// <summary>Address generation at the moment the pending refresh was flagged.</summary>
        private long _pendingLocalEndpointGeneration = -1;

        /// <summary>
        /// A China detection pass is running; later callers wait for it and take
        /// its result.
        /// </summary>
        private Task<ChinaDetectionResult> _activeProbe;

        /// <summary>
        /// Counts passes in a row that ended without a definitive verdict or were dropped as stale;
        /// a definitive verdict resets it to 0.
        /// </summary>
        private int _consecutiveFailures;
        /// <summary>
        /// Clock time when the last pass reached TryRememberLastResult, and the backoff wait is
        /// measured from it. Passes that stop early on an unloaded route update neither this field
        /// nor the failure count.
        /// </summary>
        private long _lastProbeAttemptTickCount;

        /// <summary>
        /// Each dependency is required; a null argument throws ArgumentNullException.
        /// </summary>
        public ChinaPublicIpDetector(
            ChinaLicenseState chinaLicenseState,
            IBatchProcessor probeClient,
            ProbeRouteGuard routeGuard)
        {
            _chinaLicenseState = chinaLicenseState
                ?? throw new ArgumentNullException(nameof(chinaLicenseState));
            _probeClient = probeClient
                ?? throw new ArgumentNullException(nameof(probeClient));
            _routeGuard = routeGuard
                ?? throw new ArgumentNullException(nameof(routeGuard));
        }

        /// <summary>
        /// Test seam for the clock and the backoff delay. Overriding them lets the
        /// suite confirm the cache and backoff windows without real waits.
        /// </summary>
        internal Func<long> Clock { get; set; } = () => Environment.TickCount64;

        /// <summary>
        /// WaitForRefreshBackoffAsync awaits this with the computed remaining milliseconds, so
        /// tests can replace real waits.
        /// </summary>
        internal Func<int, CancellationToken, Task> Delay { get; set; } = (ms, ct) => Task.Delay(ms, ct);

        /// <summary>
        /// Returns a fresh cached verdict or the verdict of a shared probe pass; cancelling ct
        /// stops only this caller's wait, never the pass itself.
        /// </summary>
        public async Task<ChinaDetectionResult> DetectAsync(CancellationToken ct)
        {
            var stopwatch = Stopwatch.StartNew();

            // The license is checked before the cache, so a disabled license reports skipped even
            // while a verdict is cached.
            if (!_chinaLicenseState.IsChinaEnabled)
            {
                LogDecision("skipped", "license-disabled", false, stopwatch.ElapsedMilliseconds);
                var disabled = ChinaDetectionResult.CreateSkipped("license-disabled").Clone();
                disabled.SetTotalLatency(stopwatch.Elapsed);
                return disabled;
            }

            ChinaDetectionResult result = null;
            // Each attempt decides under the lock between the cached verdict, starting a pass and
            // joining the running one.
            for (int attempt = 0; attempt < MaxDetectionAttempts; attempt++)
            {
                ChinaDetectionResult fresh;
                TaskCompletionSource<ChinaDetectionResult> waiter = null;
                Task<ChinaDetectionResult> waiterTask;
                lock (_syncRoot)
                {
                    // Called under the lock because it may clear an expired _lastResult.
                    fresh = FreshCachedResult();
                    if (fresh is null && _activeProbe is null)
                    {
                        // The first caller to find neither a fresh verdict nor a running pass
                        // publishes this task, and later callers join it instead of probing.
                        // RunContinuationsAsynchronously keeps joiners from resuming inline inside
                        // SetResult on the prober's thread.
                        waiter = new TaskCompletionSource<ChinaDetectionResult>(TaskCreationOptions.RunContinuationsAsynchronously);
                        _activeProbe = waiter.Task;
                    }

                    // Joiners take the running pass and the starter takes its own task; the value
                    // is ignored when a fresh verdict was found.
                    waiterTask = _activeProbe;
                }

                if (fresh is not null)
                {
                    return MarkFresh(fresh, stopwatch);
                }

                if (waiter is not null)
                {
                    try
                    {
                        try
                        {
                            // The pass uses CancellationToken.None because other callers share it.
                            // Its own stopwatch times only the probe, so joiners get the pass's
                            // latency, not their own wait.
                            var probed = await DetectOnceAsync(CancellationToken.None, Stopwatch.StartNew())
                                .ConfigureAwait(false);
                            waiter.SetResult(probed);
                        }
                        catch (Exception ex)
                        {
                            // Faults travel through the task, so every joiner rethrows the same
                            // exception when awaiting it.
                            waiter.SetException(ex);
                        }
                    }
                    finally
                    {
                        // _activeProbe is cleared in finally, after the task completes, so the
                        // next caller (a retry after stale-network, for instance) can start a new
                        // pass.
                        lock (_syncRoot)
                        {
                            _activeProbe = null;
                        }
                    }
                }

                // All callers, the starter included, receive the same result instance here.
                result = await waiterTask.WaitAsync(ct).ConfigureAwait(false);
                // A retryable reason loops once more; after the last attempt that retryable result
                // is itself returned.
                if (!IsRetryableResult(result))
                {
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Works on a clone so per-call reason and latency never touch _lastResult.
        /// </summary>
        private ChinaDetectionResult MarkFresh(ChinaDetectionResult cached, Stopwatch stopwatch)
        {
            var fresh = cached.Clone();
            fresh.SetReason("fresh");
            fresh.SetTotalLatency(stopwatch.Elapsed);
            LogDecision("skipped", "fresh", fresh.IsInChina(), stopwatch.ElapsedMilliseconds);
            return fresh;
        }

        /// <summary>
        /// One detection pass: waits out the failure backoff, probes through the
        /// observed route and remembers the result when the network is unchanged.
        /// </summary>
        private async Task<ChinaDetectionResult> DetectOnceAsync(
            CancellationToken ct,
            Stopwatch stopwatch)
        {
            // The backoff wait comes before the stopwatch restart, so reported latency excludes
            // it.
            await WaitForRefreshBackoffAsync(ct).ConfigureAwait(false);
            stopwatch.Restart();

            // Checked again because the license may have been disabled during the backoff wait.
            if (!_chinaLicenseState.IsChinaEnabled)
            {
                LogDecision("skipped", "license-disabled", false, stopwatch.ElapsedMilliseconds);
                var disabled = ChinaDetectionResult.CreateSkipped("license-disabled").Clone();
                disabled.SetTotalLatency(stopwatch.Elapsed);
                return disabled;
            }

            (long networkGeneration, long localEndpointGeneration) = CaptureNetworkRefreshGenerations();

            // The route is disposed when the pass returns, after the routing re-check has used it.
            using var route = _routeGuard.CreateProbeRoute();
            if (!route.GetIsLoaded())
            {
                // When the route is not loaded, its catalog name, if any, becomes the failure
                // reason. This return skips TryRememberLastResult, so nothing is cached or
                // counted.
                string reason = string.IsNullOrEmpty(route.GetCatalogName()) ? "probe-route-unavailable" : route.GetCatalogName();
                LogDecision("skipped", reason, false, stopwatch.ElapsedMilliseconds);
                var unavailable = ChinaDetectionResult.CreateFailed(reason).Clone();
                unavailable.SetTotalLatency(stopwatch.Elapsed);
                return unavailable;
            }

            // Reached only once a route is available, so a pending refresh is marked started only
            // when a probe really runs.
            ConsumeRefreshPending();
            ProbeFirewallState authoritativeProbe = null;

            try
            {
                // A thrown probe is logged and leaves the state null, which maps to probe-failed.
                authoritativeProbe = await _probeClient.ProcessBatchAsync(route.GetProfiles(), ct)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "China probe threw");
            }

            var result = MapProbeResult(authoritativeProbe);
            // Only timeout and unreachable reasons qualify; when LoadProfiles also returns true,
            // the reason becomes probe-firewall-unavailable.
            if (IsProbeFailure(result) && route.LoadProfiles())
            {
                result = ChinaDetectionResult.CreateFailed("probe-firewall-unavailable");
            }

            // The label comes from the raw probe state, before any discard below replaces the
            // result.
            string probeStatus = ProbeStatusLabel(authoritativeProbe);

            // A definitive verdict is only worth keeping if the route the probe
            // used still governs the path after it.
            string routingFailure = result.IsDefinitive() ? DetectRoutingChangedReason(route) : null;
            // For example, an InChina verdict for which RefreshProfiles returns true becomes a
            // failed probe-routing-changed result, which DetectAsync retries once.
            if (routingFailure is not null)
            {
                Log.Warn($"China probe routing could not be vouched for ({routingFailure}); " +
                         $"discarding the {result.GetStatus()} verdict rather than commit a possibly tunnelled address");
                result = ChinaDetectionResult.CreateFailed(routingFailure);
                probeStatus = "skipped";
            }

            if (!TryRememberLastResult(result, networkGeneration, localEndpointGeneration))
            {
                // The network changed while the probe was in flight: drop the
                // result rather than remember or return it.
                LogDecision("skipped", "stale-network", false, stopwatch.ElapsedMilliseconds);
                var stale = ChinaDetectionResult.CreateFailed("stale-network").Clone();
                stale.SetTotalLatency(stopwatch.Elapsed);
                return stale;
            }

            // The first caller's copy keeps the probe IP; only the cached clone has it cleared.
            var finalResult = result.Clone();
            finalResult.SetTotalLatency(stopwatch.Elapsed);
            LogDecision(probeStatus, finalResult.GetReason(), finalResult.IsInChina(), stopwatch.ElapsedMilliseconds);
            return finalResult;
        }

        /// <summary>
        /// Bumping both generations makes any pass in flight drop its result as stale-network and
        /// keeps it from recording an address.
        /// </summary>
        public void OnNetworkChanged()
        {
            lock (_syncRoot)
            {
                _lastResult = null;
                _cachedAddress = null;
                _networkRefreshGeneration++;
                _localEndpointGeneration++;
            }
        }

        /// <summary>
        /// Only the address generation moves: a pass in flight may still cache its verdict but
        /// won't record the address, and ShouldRefresh will then report the address unmeasured.
        /// </summary>
        public void InvalidateAddress()
        {
            lock (_syncRoot)
            {
                _cachedAddress = null;
                _localEndpointGeneration++;
            }
        }

        public string GetCachedAddress()
        {
            lock (_syncRoot)
            {
                return _cachedAddress;
            }
        }

        /// <summary>
        /// True when the public IP was not measured on this network or the
        /// measurement has aged; then the cached result is dropped and a refresh
        /// is flagged. False while a refresh on this network is recent.
        /// </summary>
        public bool ShouldRefresh()
        {
            string reason;
            lock (_syncRoot)
            {
                // Example: a refresh started at t=0 on generation 3 makes calls before t=600000
                // return false while the generation stays 3.
                long now = Clock();
                if (_refreshStartedLocalEndpointGeneration == _localEndpointGeneration
                    && now - _refreshStartedTickCount < RefreshInProgressMs)
                {
                    return false;
                }

                // Example: an address measured at t=0 is still current at t=3599999 and aged at
                // t=3600000, when this returns true.
                bool measured = _measuredLocalEndpointGeneration == _localEndpointGeneration;
                bool aged = measured && !(now - _addressMeasuredTickCount < AddressMaxAgeMs);
                if (measured && !aged)
                {
                    return false;
                }

                // Dropping the verdict forces the next DetectAsync to probe instead of serving the
                // cache.
                _lastResult = null;
                _refreshPending = true;
                // Keeping the generation lets ConsumeRefreshPending ignore a flag raised before a
                // later InvalidateAddress.
                _pendingLocalEndpointGeneration = _localEndpointGeneration;
                reason = aged ? "aged" : "not measured on this network";
            }

            Log.Info("China public IP refresh due: " + reason);
            return true;
        }

        /// <summary>
        /// Clears the pending-refresh flag and, when it was raised for the current
        /// address generation, records that the refresh has started.
        /// </summary>
        private void ConsumeRefreshPending()
        {
            lock (_syncRoot)
            {
                if (!_refreshPending)
                {
                    return;
                }

                _refreshPending = false;
                // A flag raised for an older generation is cleared without recording a start, so
                // ShouldRefresh can flag again at once.
                if (_pendingLocalEndpointGeneration != _localEndpointGeneration)
                {
                    return;
                }

                _refreshStartedTickCount = Clock();
                _refreshStartedLocalEndpointGeneration = _localEndpointGeneration;
            }
        }

        /// <summary>
        /// The remembered result while it is still within its lifetime, else
        /// null; an expired result is dropped. Caller must hold the lock.
        /// </summary>
        private ChinaDetectionResult FreshCachedResult()
        {
            if (_lastResult is null)
            {
                return null;
            }

            // The boundary is inclusive: a verdict stored at t=0 has expired at t=60000.
            if (Clock() - _lastResultTickCount >= ResultLifetimeMs)
            {
                _lastResult = null;
                return null;
            }

            return _lastResult;
        }

        /// <summary>
        /// Delays a probe after consecutive failed probes, with an exponential
        /// backoff capped at one minute.
        /// </summary>
        private async Task WaitForRefreshBackoffAsync(CancellationToken ct)
        {
            long remainingMs;
            int failures;
            lock (_syncRoot)
            {
                if (_consecutiveFailures == 0)
                {
                    return;
                }

                failures = _consecutiveFailures;
                // Example: 2 failures give shift 1 and a 30000 ms window; if the last attempt was
                // 10000 ms ago, 20000 ms remain.
                int shift = Math.Min(failures - 1, MaxBackoffShift);
                remainingMs = Math.Min(BaseBackoffMs << shift, MaxBackoffMs) - (Clock() - _lastProbeAttemptTickCount);
            }

            // Zero or less means the window has already passed.
            if (remainingMs <= 0)
            {
                return;
            }

            Log.Trace($"China probe backoff: {remainingMs}ms after {failures} consecutive failures");
            // The int cast holds because remainingMs is at most 60000 here. From DetectAsync the
            // token is CancellationToken.None, so callers don't cancel this wait.
            await Delay((int)remainingMs, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Both values are read under one lock, so they form a consistent pair.
        /// </summary>
        private (long NetworkGeneration, long LocalEndpointGeneration) CaptureNetworkRefreshGenerations()
        {
            lock (_syncRoot)
            {
                return (_networkRefreshGeneration, _localEndpointGeneration);
            }
        }

        /// <summary>
        /// Publishes a result only while the network it was taken on is still
        /// current, and counts the consecutive failures for the backoff.
        /// </summary>
        private bool TryRememberLastResult(
            ChinaDetectionResult result,
            long networkGeneration,
            long localEndpointGeneration)
        {
            lock (_syncRoot)
            {
                // Stamped for every pass that gets here, stale ones included, so the next backoff
                // is measured from now.
                _lastProbeAttemptTickCount = Clock();
                if (networkGeneration != _networkRefreshGeneration)
                {
                    // A stale pass counts as a failure, so a retry after stale-network first waits
                    // about 15 s.
                    _consecutiveFailures++;
                    return false;
                }

                // A non-definitive result increments the count and isn't cached, so the next
                // caller probes again after the backoff.
                _consecutiveFailures = result.IsDefinitive() ? 0 : _consecutiveFailures + 1;
                if (result.IsDefinitive())
                {
                    // If only InvalidateAddress intervened, the verdict is still cached below but
                    // the address is not recorded.
                    if (localEndpointGeneration == _localEndpointGeneration)
                    {
                        _cachedAddress = result.GetProbeIp();
                        _addressMeasuredTickCount = Clock();
                        _measuredLocalEndpointGeneration = _localEndpointGeneration;
                        _refreshPending = false;
                    }

                    // The cached copy drops the probe IP; the address stays available through
                    // GetCachedAddress.
                    var cached = result.Clone();
                    cached.SetProbeIp(null);
                    _lastResult = cached;
                    _lastResultTickCount = Clock();
                }

                return true;
            }
        }

        /// <summary>
        /// probe-failed is not included, so a thrown or unrecognised probe never becomes
        /// probe-firewall-unavailable.
        /// </summary>
        private static bool IsProbeFailure(ChinaDetectionResult result) =>
            result.GetReason() == "probe-unreachable" || result.GetReason() == "probe-timeout";

        /// <summary>
        /// Returns a reason only when RefreshProfiles reports true or throws; null keeps the
        /// verdict.
        /// </summary>
        private static string DetectRoutingChangedReason(IProfileCatalog observation)
        {
            try
            {
                return observation.RefreshProfiles() ? "probe-routing-changed" : null;
            }
            catch (Exception ex)
            {
                // A failed check cannot prove the route, so fail closed.
                Log.Warn(ex, "China probe routing re-check threw; discarding the pass");
                return "probe-routing-unknown";
            }
        }

        /// <summary>
        /// True when the pass was discarded because the network or the probe's
        /// routing changed; such a pass is worth one more attempt.
        /// </summary>
        private static bool IsRetryableResult(ChinaDetectionResult result) =>
            result.GetReason() == "stale-network"
            || result.GetReason() == "probe-routing-changed"
            || result.GetReason() == "probe-routing-unknown";

        /// <summary>
        /// Only InChina and NotInChina carry the exit IP and a probe flag; a null probe and every
        /// other state yield Failed with a null IP.
        /// </summary>
        private static ChinaDetectionResult MapProbeResult(ProbeFirewallState authoritativeProbe)
        {
            if (authoritativeProbe is null)
            {
                var failed = new ChinaDetectionResult();
                failed.SetStatus(ChinaLocationStatus.Failed);
                failed.SetReason("probe-failed");
                failed.SetProbeResult(null);
                failed.SetProbeIp(null);
                return failed;
            }

            ChinaDetectionResult result;
            switch (authoritativeProbe.State())
            {
                case ApplyResult.InChina:
                    result = new ChinaDetectionResult();
                    result.SetStatus(ChinaLocationStatus.InChina);
                    result.SetReason("probe");
                    result.SetProbeResult(true);
                    result.SetProbeIp(authoritativeProbe.ExitIp());
                    break;
                case ApplyResult.NotInChina:
                    result = new ChinaDetectionResult();
                    result.SetStatus(ChinaLocationStatus.NotInChina);
                    result.SetReason("probe");
                    result.SetProbeResult(false);
                    result.SetProbeIp(authoritativeProbe.ExitIp());
                    break;
                case ApplyResult.Timeout:
                    result = new ChinaDetectionResult();
                    result.SetStatus(ChinaLocationStatus.Failed);
                    result.SetReason("probe-timeout");
                    result.SetProbeResult(null);
                    result.SetProbeIp(null);
                    break;
                case ApplyResult.Unreachable:
                    result = new ChinaDetectionResult();
                    result.SetStatus(ChinaLocationStatus.Failed);
                    result.SetReason("probe-unreachable");
                    result.SetProbeResult(null);
                    result.SetProbeIp(null);
                    break;
                // Any state value not listed above falls back to probe-failed.
                default:
                    result = new ChinaDetectionResult();
                    result.SetStatus(ChinaLocationStatus.Failed);
                    result.SetReason("probe-failed");
                    result.SetProbeResult(null);
                    result.SetProbeIp(null);
                    break;
            }

            return result;
        }

        /// <summary>
        /// A null probe and an unlisted state both log as unreachable, the same label as a real
        /// Unreachable state.
        /// </summary>
        private static string ProbeStatusLabel(ProbeFirewallState authoritativeProbe)
        {
            if (authoritativeProbe is null)
            {
                return "unreachable";
            }

            return authoritativeProbe.State() switch
            {
                ApplyResult.InChina => "true",
                ApplyResult.NotInChina => "false",
                ApplyResult.Timeout => "timeout",
                ApplyResult.Unreachable => "unreachable",
                _ => "unreachable"
            };
        }

        /// <summary>
        /// Writes one Info line per decision, with the decision as the text true or false.
        /// </summary>
        private void LogDecision(
            string probe,
            string reason,
            bool decision,
            long latencyMs)
        {
            var logger = Log;
            logger.Info(
                $"China geo-detection: probe={probe}, reason={reason}, " +
                $"decision={(decision ? "true" : "false")}, latencyMs={latencyMs}");
        }
    }
}
