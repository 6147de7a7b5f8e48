/*
 * Turns connectivity failures into reported telemetry events through two paths that share one set
 * of dedup stamps. Pushed failures (interface callbacks and the SDP channel's connect-failed
 * event) usually go through a gate that evaluates the router probe and then the internet probe; if
 * either is unhealthy, that network fault is reported instead and the caller's own event is
 * dropped. A one-shot timer runs the health probes and a gateway in-flight check, then re-arms
 * itself. Each event kind is throttled by its own TickCount64 stamp, updated with compare-exchange
 * so concurrent callers emit at most once per window.
 */
using System;
using System.Threading;

using NLog;

using DorlaTor.Core.Connectivity;
using DorlaTor.Core.Connectivity.Probes;
using DorlaTor.Core.EventReporters;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Vpn;

namespace App.Connectivity.Health
{
    /// <summary>
    /// Orchestrates active connectivity health monitoring.
    /// <para>
    /// 1. <b>Failure events</b> — pushed via the
    /// <see cref="IConnectivityHealthMonitor"/> methods and the SDP channel's
    /// connect-failed event. Most of them pass the suppression gate first:
    /// a router or internet fault is reported instead of the original failure.
    /// </para>
    /// <para>
    /// 2. <b>Periodic health tick</b> — a <see cref="System.Threading.Timer"/>
    /// (<c>_healthTimer</c>) fires every 60s, evaluates the process and
    /// connection probes, reports each failure as a health status event and
    /// reports a gateway connect still in flight.
    /// </para>
    /// <para>
    /// Every event type is deduplicated by its own TickCount64 timestamp.
    /// </para>
    /// </summary>
    public class ConnectivityHealthMonitor :
        IConnectivityHealthMonitor,
        IDisposable
    {
        /// <summary>
        /// Delay used to re-arm the one-shot timer after each tick finishes, so ticks are spaced
        /// 60s plus the time the checks take; the public constructor also uses it as the first
        /// delay.
        /// </summary>
        private const int HealthTickIntervalMs = 60000;
        /// <summary>
        /// Window for every event kind except router and internet, which use NetworkEventDedupMs.
        /// </summary>
        private const int EventDedupMs = 60000;
        /// <summary>
        /// Five-minute window on the stamp shared by router and internet events: a router event at
        /// t=0s blocks an internet event until t=300s, and the reverse.
        /// </summary>
        private const int NetworkEventDedupMs = 300000;

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Router and internet probes feed only the suppression gate, the tunnel probe runs only
        /// from OnTunnelDegradation, and the other five probes run on each health tick.
        /// </summary>
        private readonly IRouterProbe _routerProbe;
        private readonly IInternetProbe _internetProbe;
        private readonly ITunnelProbe _tunnelProbe;
        private readonly SettingsEventReporter _reportEvents;
        private readonly ISdpChannel<SdpChannelState> _sdpChannel;
        private readonly IIpcBrokenProbe _ipcBrokenProbe;
        private readonly IStuckConnectingProbe _stuckConnectingProbe;
        private readonly IUiProcessProbe _uiProcessProbe;
        private readonly IWgHostProcessProbe _wgHostProcessProbe;
        private readonly IStaleRouteProbe _staleRouteProbe;

        // Provides gateway info, the in-flight gateway connect snapshot and the connection state.
        private readonly VpnServiceClient _vpnServiceClient;
        /// <summary>
        /// Created with period Timeout.Infinite, so it fires once per arming; OnHealthTick re-arms
        /// it.
        /// </summary>
        private readonly Timer _healthTimer;
        /// <summary>
        /// Serialises tick bodies only; the failure callbacks do not take it and can run at the
        /// same time as a tick, which is why the stamps are updated with Interlocked.
        /// </summary>
        private readonly object _healthTickLock = new object();

        // Per-event-type dedup timestamps (TickCount64). Long+atomic for cross-thread safety.
        // Router and internet events share one timestamp.
        private long _networkLastEventTicks;
        /// <summary>
        /// A stamp of zero, the field default, means nothing of that kind was emitted yet;
        /// CheckDedup lets the first event through on that value.
        /// </summary>
        private long _sdpLastEventTicks;
        private long _tunnelLastEventTicks;
        private long _gatewayLastEventTicks;
        private long _ipcBrokenLastEventTicks;
        private long _stuckConnectingLastEventTicks;
        private long _uiProcessLastEventTicks;
        private long _wgHostProcessLastEventTicks;
        private long _staleRouteLastEventTicks;
        /// <summary>
        /// The two DPC failures have separate stamps, so a get-policy event does not hold back an
        /// execute-policy event.
        /// </summary>
        private long _dpcGetPolicyLastEventTicks;
        private long _dpcExecutePolicyLastEventTicks;

        /// <summary>
        /// Production constructor: the first tick comes HealthTickIntervalMs after construction.
        /// </summary>
        public ConnectivityHealthMonitor(
            IRouterProbe routerProbe,
            IInternetProbe internetProbe,
            ITunnelProbe tunnelProbe,
            SettingsEventReporter reportEvents,
            ISdpChannel<SdpChannelState> sdpChannel,
            IIpcBrokenProbe ipcBrokenProbe,
            IStuckConnectingProbe stuckConnectingProbe,
            IUiProcessProbe uiProcessProbe,
            IWgHostProcessProbe wgHostProcessProbe,
            IStaleRouteProbe staleRouteProbe,
            VpnServiceClient vpnServiceClient)
            : this(
                routerProbe,
                internetProbe,
                tunnelProbe,
                reportEvents,
                sdpChannel,
                ipcBrokenProbe,
                stuckConnectingProbe,
                uiProcessProbe,
                wgHostProcessProbe,
                staleRouteProbe,
                vpnServiceClient,
                HealthTickIntervalMs)
        {
        }

        /// <summary>
        /// Lets the first tick delay be chosen (for example 0 for an immediate tick); every later
        /// tick still uses HealthTickIntervalMs.
        /// </summary>
        internal ConnectivityHealthMonitor(
            IRouterProbe routerProbe,
            IInternetProbe internetProbe,
            ITunnelProbe tunnelProbe,
            SettingsEventReporter reportEvents,
            ISdpChannel<SdpChannelState> sdpChannel,
            IIpcBrokenProbe ipcBrokenProbe,
            IStuckConnectingProbe stuckConnectingProbe,
            IUiProcessProbe uiProcessProbe,
            IWgHostProcessProbe wgHostProcessProbe,
            IStaleRouteProbe staleRouteProbe,
            VpnServiceClient vpnServiceClient,
            int firstTickDelayMs)
        {
            // All collaborators are stored before the SDP subscription and the timer start,
            // because both callbacks read these fields from other threads.
            _routerProbe = routerProbe;
            _internetProbe = internetProbe;
            _tunnelProbe = tunnelProbe;
            _reportEvents = reportEvents;
            _sdpChannel = sdpChannel;
            _ipcBrokenProbe = ipcBrokenProbe;
            _stuckConnectingProbe = stuckConnectingProbe;
            _uiProcessProbe = uiProcessProbe;
            _wgHostProcessProbe = wgHostProcessProbe;
            _staleRouteProbe = staleRouteProbe;
            _vpnServiceClient = vpnServiceClient;

            // Subscribe to SDP push events for Cat 3 dispatch. The handler fires on the
            // SDP channel's thread; reports synchronously before returning.
            _sdpChannel.SdpConnectFailed += SdpChannel_OnConnectFailed;

            // The timer starts last, after the SDP subscription, so its callback finds every probe
            // field assigned.
            _healthTimer = new Timer(OnHealthTick, null, firstTickDelayMs, Timeout.Infinite);

            _logger.Info("Connectivity health monitor started");
        }

        //
        // Failure paths — IConnectivityHealthMonitor methods.
        //

        public void OnConnectionFailure(ConnectionErrorType errorType, VPNConnectionState fromState)
        {
            // Each public entry point wraps its body in try/catch, so exceptions are logged here
            // and never reach the caller's thread.
            try
            {
                _logger.Trace($"Connection failure detected: errorType={errorType}, fromState={fromState}");
                // The gate's result is not used: this path reports nothing of its own, only a
                // router or internet fault, subject to the five-minute window.
                TryReportWithSuppression();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "ConnectivityHealthMonitor: unexpected error in OnConnectionFailure");
            }
        }

        /// <summary>
        /// Runs on the SDP channel's thread; detail and internetState are forwarded into the event
        /// unchanged.
        /// </summary>
        private void SdpChannel_OnConnectFailed(SdpError sdpError, string detail, string internetState)
        {
            try
            {
                _logger.Trace($"SDP connect failure detected: {sdpError}");

                // CAT5 gateway telemetry
                if (sdpError == SdpError.SdpConnectionFailed)
                {
                    // SdpConnectionFailed is handed to the gateway path, which applies its own
                    // gate and the gateway stamp; the SDP stamp is left untouched.
                    var (region, country, dns, endpoint) = _vpnServiceClient.GetGatewayInfo();
                    OnGatewayConnectFailed(region, country, dns, endpoint);
                    return;
                }

                // The gate runs before the dedup check, so a suppressed failure does not consume
                // the SDP stamp and the next unsuppressed one can be emitted at once.
                var suppressedBy = TryReportWithSuppression();
                if (suppressedBy != null)
                {
                    _logger.Info($"Suppressing Cat 3 SDP event, suppressedBy={suppressedBy}");
                    return;
                }
                // Only reached when router and internet are healthy; a second SDP failure within
                // 60s of the last emitted one is dropped.
                if (!ShouldEmitSingle(ref _sdpLastEventTicks)) return;

                // Cat 3 SDP: detail, errorCode and internetState.
                var sdpPair = ErrorExtractor.Get(sdpError);
                // ErrorExtractor maps the SdpError to the error pair whose ErrorCode is logged
                // below.
                _reportEvents.ReportEvent(ReportingEventV2.BuildSdpConnectFailedEvent(
                    DateTime.UtcNow,
                    detail,
                    sdpPair,
                    internetState));
                _logger.Info($"SDP connect failed event emitted: errorCode={sdpPair.ErrorCode}");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "ConnectivityHealthMonitor: unexpected error in OnSdpChannelError");
            }
        }

        /// <summary>
        /// Gate first, then the get-policy stamp, then the report; dpcState is passed through
        /// unchanged.
        /// </summary>
        public void OnDpcGetPolicyFailure(string dpcState)
        {
            try
            {
                _logger.Trace($"DPC get-policy failure detected: dpcState={dpcState}");

                var suppressedBy = TryReportWithSuppression();
                if (suppressedBy != null)
                {
                    _logger.Info($"Suppressing Cat 4 DPC get-policy event, suppressedBy={suppressedBy}");
                    return;
                }
                if (!ShouldEmitSingle(ref _dpcGetPolicyLastEventTicks)) return;

                // No discriminator is available for a get-policy failure; the default DPC error is reported.
                var pair = ErrorExtractor.Get(default(DpcError));
                // The event carries UtcNow as its time, unlike the execute-policy event, which
                // keeps the caller's time.
                _reportEvents.ReportEvent(ReportingEventV2.BuildGetDPCPolicyFailedEvent(
                    DateTime.UtcNow,
                    dpcState,
                    pair));
                _logger.Info($"DPC get-policy failed event emitted: errorCode={pair.ErrorCode}, " +
                    $"dpcState={dpcState}");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "ConnectivityHealthMonitor: unexpected error in OnDpcGetPolicyFailure");
            }
        }

        /// <summary>
        /// No probes are evaluated on this path, so it reports even while the router or internet is
        /// down; the event is stamped with the caller's occurredAt, not the current time.
        /// </summary>
        public void OnDpcExecutePolicyFailure(DpcError errorKind, string outcomeType, DateTime occurredAt)
        {
            try
            {
                _logger.Trace($"DPC execute-policy failure detected: errorKind={errorKind}, " +
                    $"outcomeType={outcomeType}");

                // No suppression gate for this event; dedup only.
                if (!ShouldEmitSingle(ref _dpcExecutePolicyLastEventTicks)) return;

                var pair = ErrorExtractor.Get(errorKind);
                _reportEvents.ReportEvent(ReportingEventV2.BuildExecuteDPCPolicyFailedEvent(
                    occurredAt,
                    outcomeType,
                    pair));
                _logger.Info($"DPC execute-policy failed event emitted: errorCode={pair.ErrorCode}, " +
                    $"outcomeType={outcomeType}");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "ConnectivityHealthMonitor: unexpected error in OnDpcExecutePolicyFailure");
            }
        }

        /// <summary>
        /// Reached from external callers, from the SDP handler for SdpConnectionFailed and from the
        /// tick's in-flight check; all three share _gatewayLastEventTicks.
        /// </summary>
        public void OnGatewayConnectFailed(string region, string country, string dns, string endpoint)
        {
            try
            {
                _logger.Trace($"Gateway connect failure detected: region={region}, " +
                    $"country={country}, dns={dns}, endpoint={endpoint}");

                // A router or internet fault replaces the gateway event, and the gateway stamp
                // stays untouched.
                var suppressedBy = TryReportWithSuppression();
                if (suppressedBy != null)
                {
                    _logger.Info($"Suppressing Cat 5 Gateway event, suppressedBy={suppressedBy}");
                    return;
                }
                if (!ShouldEmitSingle(ref _gatewayLastEventTicks)) return;

                // The default GwError is reported because no specific gateway error is passed in.
                var gwPair = ErrorExtractor.Get(default(GwError));
                _reportEvents.ReportEvent(ReportingEventV2.BuildGtwConnectFailedEvent(
                    DateTime.UtcNow, region, country, dns, endpoint, gwPair));
                _logger.Info($"Gateway connect failed event emitted: errorCode={gwPair.ErrorCode}");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "ConnectivityHealthMonitor: unexpected error in OnGatewayConnectFailed");
            }
        }

        /// <summary>
        /// Like OnConnectionFailure, this only triggers the router and internet checks and reports
        /// nothing of its own.
        /// </summary>
        public void OnAuthRefreshFailed()
        {
            try
            {
                _logger.Trace("Auth refresh sustained network failure detected");
                TryReportWithSuppression();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "ConnectivityHealthMonitor: unexpected error in OnAuthRefreshFailed");
            }
        }

        /// <summary>
        /// Same gate-only behaviour as OnAuthRefreshFailed.
        /// </summary>
        public void OnDeviceRegisterFailed()
        {
            try
            {
                _logger.Trace("Device registration sustained network failure detected");
                TryReportWithSuppression();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "ConnectivityHealthMonitor: unexpected error in OnDeviceRegisterFailed");
            }
        }

        /// <summary>
        /// Only handshakeEverReceived and isProtocolFallback reach the probe; protocol and uptime
        /// are used only in log lines.
        /// </summary>
        public void OnTunnelDegradation(
            string protocol,
            bool handshakeEverReceived,
            TimeSpan uptime,
            bool isProtocolFallback = false)
        {
            try
            {
                _logger.Trace($"Tunnel degradation detected: protocol={protocol}, " +
                    $"handshakeEverReceived={handshakeEverReceived}, " +
                    $"uptime={uptime}, isProtocolFallback={isProtocolFallback}");

                // The gate runs before the tunnel probe, so the probe is not evaluated while the
                // router or internet is failing.
                var suppressedBy = TryReportWithSuppression();
                if (suppressedBy != null)
                {
                    _logger.Info($"Suppressing Cat 6 Tunnel event, suppressedBy={suppressedBy}");
                    return;
                }

                var probeFailure = _tunnelProbe.Evaluate(
                    handshakeEverReceived,
                    isProtocolFallback);

                // A null result means the probe found nothing to report; returning here leaves the
                // tunnel stamp unchanged.
                if (probeFailure == null)
                {
                    _logger.Trace("Tunnel event skipped — probe returned no actionable failure (Cat 5 emitted by VpnSvc on next state transition)");
                    return;
                }

                // Dedup comes after the probe, so only actionable failures consume the 60s window.
                if (!ShouldEmitSingle(ref _tunnelLastEventTicks)) return;

                // The probe failure picks the reporting error enum that ErrorExtractor turns into
                // the event's error pair.
                var pair = ErrorExtractor.Get(probeFailure.ReportingErrorEnum());
                _reportEvents.ReportEvent(ReportingEventV2.BuildTunnelStatusFailedEvent(
                    DateTime.UtcNow,
                    pair));
                _logger.Info($"Tunnel status failed event emitted: errorCode={pair.ErrorCode}, " +
                    $"protocol={protocol}, uptime={uptime.TotalSeconds:F1}s");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "ConnectivityHealthMonitor: unexpected error in OnTunnelDegradation");
            }
        }

        //
        // Suppression gate
        //

        /// <summary>
        /// Router and internet check backing the failure emit paths. A router or
        /// internet fault is reported in place of the caller's event.
        /// </summary>
        /// <returns>
        /// Label naming the suppressor (e.g. "Cat2_Internet"), or null if nothing
        /// suppresses the caller's event.
        /// </returns>
        private string TryReportWithSuppression()
        {
            // Step 1 — router
            var routerEval = _routerProbe.Evaluate();
            // The router is checked first; when it is unhealthy the internet probe is not
            // evaluated at all.
            if (!routerEval.IsHealthy())
            {
                // The label is returned even when the five-minute window stops HandleRouterFailure
                // from reporting, so the caller's event is still dropped.
                HandleRouterFailure(routerEval);
                return "Cat1_Router";
            }

            // Step 2 — internet
            var internetEval = _internetProbe.Evaluate();
            if (!internetEval.IsHealthy())
            {
                // The router's connection type is reused here because the router evaluation was
                // healthy.
                HandleInternetFailure(routerEval.GetConnectionType(), internetEval);
                return "Cat2_Internet";
            }

            // Null tells every caller to go on with its own dedup and report.
            return null;
        }

        private void HandleRouterFailure(LocalRouterEvaluation evaluation)
        {
            // Shares _networkLastEventTicks with HandleInternetFailure, so at most one router or
            // internet event goes out per five minutes.
            if (!CheckDedup(ref _networkLastEventTicks, NetworkEventDedupMs)) return;

            // The evaluation's error type is mapped into the pair that the event carries and whose
            // ErrorCode is logged.
            var pair = ErrorExtractor.Get(evaluation.GetErrorType().Value);

            _reportEvents.ReportEvent(ReportingEventV2.BuildRouterStatusFailedEvent(
                DateTime.UtcNow,
                evaluation.GetConnectionType(),
                pair));
            _logger.Info($"Router status event emitted: errorCode={pair.ErrorCode}, " +
                $"connectionType={evaluation.GetConnectionType()}");
        }

        private void HandleInternetFailure(string connectionType, InternetEvaluation evaluation)
        {
            if (!CheckDedup(ref _networkLastEventTicks, NetworkEventDedupMs)) return;

            // Same mapping as for the router, with the probed URL added to the event.
            var pair = ErrorExtractor.Get(evaluation.GetErrorType().Value);

            _reportEvents.ReportEvent(ReportingEventV2.BuildInternetStatusFailedEvent(
                DateTime.UtcNow,
                connectionType,
                evaluation.GetUrl(),
                pair));
            _logger.Info($"Internet status event emitted: errorCode={pair.ErrorCode}, " +
                $"connectionType={connectionType}, url={evaluation.GetUrl()}");
        }

        //
        // Periodic health tick
        //

        /// <summary>
        /// Evaluates every health probe once and reports a gateway connect that is still in flight.
        /// Only the stuck-connecting probe passes the suppression gate.
        /// </summary>
        internal void RunHealthChecks()
        {
            // Each probe goes through ReportProbeFailure with its own stamp, and a probe that
            // throws is logged there without stopping the rest; only the stuck-connecting probe
            // passes the suppression gate.
            ReportProbeFailure(_ipcBrokenProbe.Evaluate, ref _ipcBrokenLastEventTicks, "IpcBrokenProbe", false);
            ReportProbeFailure(_stuckConnectingProbe.Evaluate, ref _stuckConnectingLastEventTicks, "StuckConnectingProbe", true);
            ReportProbeFailure(_uiProcessProbe.Evaluate, ref _uiProcessLastEventTicks, "UiProcessProbe", false);
            ReportProbeFailure(_wgHostProcessProbe.Evaluate, ref _wgHostProcessLastEventTicks, "WgHostProcessProbe", false);
            ReportProbeFailure(_staleRouteProbe.Evaluate, ref _staleRouteLastEventTicks, "StaleRouteProbe", false);
            // Runs last and outside ReportProbeFailure; an exception from the snapshot call
            // reaches OnHealthTick's catch.
            CheckGatewayConnectInFlight();
        }

        private void CheckGatewayConnectInFlight()
        {
            // The snapshot gives an in-flight flag with the gateway details.
            var (inFlight, region, country, dns, endpoint) = _vpnServiceClient.GetGatewayConnectInFlightSnapshot();
            if (!inFlight)
            {
                return;
            }

            // Treated as a gateway connect failure, so it goes through the gate and the shared
            // gateway stamp.
            OnGatewayConnectFailed(region, country, dns, endpoint);
        }

        /// <summary>
        /// Evaluates one probe and, when it returns a failure, reports it as a health status event,
        /// optionally after the gate, and throttled by the caller's stamp passed by ref.
        /// </summary>
        private void ReportProbeFailure(
            Func<ProbeFailure> evaluate,
            ref long lastEventTicks,
            string probeName,
            bool applySuppression = false)
        {
            ProbeFailure failure;
            try
            {
                failure = evaluate();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"ConnectivityHealthMonitor: {probeName} threw");
                return;
            }

            // A null result means the probe is healthy.
            if (failure == null)
            {
                return;
            }

            // If the gate itself throws, the error is logged and the failure is still reported, as
            // if nothing suppressed it.
            if (applySuppression)
            {
                try
                {
                    var suppressedBy = TryReportWithSuppression();
                    if (suppressedBy != null)
                    {
                        _logger.Info($"Suppressing Cat 8 {probeName} event, suppressedBy={suppressedBy}");
                        return;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, $"ConnectivityHealthMonitor: {probeName} suppression check threw");
                }
            }

            // The stamp is touched only after the probe failed and was not suppressed.
            if (!ShouldEmitSingle(ref lastEventTicks)) return;

            // The connection state is read from the service client when the event is built, not
            // when the probe ran.
            _reportEvents.ReportEvent(ReportingEventV2.BuildHealthStatusFailedEvent(
                DateTime.UtcNow,
                failure.GetHealthCheckType(),
                _vpnServiceClient.CurrentConnectionState.ToString(),
                failure.GetStateAge(),
                failure.GetErrorPair()));
            // Item1 of the error pair is the error code.
            _logger.Info($"Health status failed event emitted: healthCheckType={failure.GetHealthCheckType()}, " +
                $"errorCode={failure.GetErrorPair().Item1}, stateAge={failure.GetStateAge()}");
        }

        private void OnHealthTick(object state)
        {
            // The lock keeps two tick bodies from running at the same time.
            lock (_healthTickLock)
            {
                try
                {
                    RunHealthChecks();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "ConnectivityHealthMonitor: unexpected error in OnHealthTick");
                }
                finally
                {
                    // Schedule next tick.
                    try
                    {
                        // Re-armed in finally so a throwing check does not end the schedule;
                        // Change on a disposed timer throws ObjectDisposedException, which is
                        // caught below.
                        _healthTimer.Change(HealthTickIntervalMs, Timeout.Infinite);
                    }
                    catch (ObjectDisposedException)
                    {
                        // Timer was disposed during the gap — service is shutting down.
                    }
                }
            }
        }

        //
        // Dedup
        //

        private bool ShouldEmitSingle(ref long lastEventTicks) =>
            CheckDedup(ref lastEventTicks, EventDedupMs);

        /// <summary>
        /// Atomic check-and-set dedup. Returns true if a new event should be
        /// emitted; false if a recent event exists within the window.
        /// </summary>
        private bool CheckDedup(ref long lastEventTicks, int windowMs)
        {
            // The current time is read once, so a retry after a lost compare-exchange is judged
            // against the same instant.
            var nowTicks = Environment.TickCount64;
            long initial;
            do
            {
                // Example: with a stamp of 100000 and a window of 60000, now=130000 gives 30000
                // and is skipped, while now=170000 gives 70000 and goes on to the swap.
                initial = Interlocked.Read(ref lastEventTicks);
                var elapsedMs = nowTicks - initial;
                if (initial != 0 && elapsedMs < windowMs)
                {
                    _logger.Trace($"Event skipped (dedup): {elapsedMs}ms since last event");
                    return false;
                }
            }
            while (Interlocked.CompareExchange(ref lastEventTicks, nowTicks, initial) != initial);

            // Reached only when the swap succeeded; a caller that lost the race re-reads the new
            // recent stamp and returns false, so one of several concurrent callers emits.
            return true;
        }

        /// <summary>
        /// Unsubscribes before disposing the timer, so no new SDP callbacks arrive; a tick already
        /// running finishes and its re-arm hits the caught ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            _sdpChannel.SdpConnectFailed -= SdpChannel_OnConnectFailed;
            _healthTimer.Dispose();
        }
    }
}
