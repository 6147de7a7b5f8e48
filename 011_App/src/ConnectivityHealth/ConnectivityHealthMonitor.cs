/*
 * Runs a one-shot timer that re-arms itself after each tick. Each tick measures the gap since the
 * last tick to spot sleep, checks for a stuck connect attempt, then runs four health probes that
 * each report a failure once per episode. Callbacks from outside report DPC policy, auth refresh,
 * device registration and tunnel failures; several of them first ask DetermineChainLayerReport
 * whether the router or internet layer is down, so that layer is blamed or the event is
 * suppressed. Sends are throttled by per-kind TickCount64 timestamps updated by compare-exchange,
 * and router and internet events share one timestamp. OnVpnStateChanged bumps a transition counter
 * and snapshots the SDP failure, which lets the stuck-connect path report each transition at most
 * once and ignore stale failures.
 */
using System;
using System.Threading;
using NLog;
using DorlaTor.Core.EventReporters;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.StateMachine;
using DorlaTor.Core.Vpn;
using DorlaTor.Agent.Analytics;

namespace ConnectivityHealth
{
    /// <summary>
    /// Probes the connectivity chain on a timer and reports the first failing
    /// layer with one event at a time. Each failure episode is reported once.
    /// </summary>
    public class ConnectivityHealthMonitor : DpcReporting.IDpcEventReporter, IDisposable
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Delay before the first tick from the public constructor. OnHealthTick always re-arms
        /// with this value, so an interval passed to the internal constructor sets only the first
        /// tick.
        /// </summary>
        private const int HealthCheckIntervalMs = 60_000;
        /// <summary>
        /// Minimum gap between two DPC get-policy events, two DPC execute-policy events, or two
        /// tunnel events; each kind keeps its own timestamp.
        /// </summary>
        private const int DedupIntervalMs = 60_000;
        /// <summary>
        /// Router and internet events both use _last_chain_event_time, so sending either one blocks
        /// both for five minutes.
        /// </summary>
        private const int TransitionalDedupIntervalMs = 300_000;
        /// <summary>
        /// Stuck-connect reports are held back for this long after a detected wake.
        /// </summary>
        private const long SleepWakeSettleMs = 90_000;
        /// <summary>
        /// Fifteen seconds above the 60 s interval. A gap of 200_000 ms between ticks exceeds it
        /// and is logged as "200 seconds, the device slept".
        /// </summary>
        private const long WakeGapThresholdMs = 75_000;

        private readonly ProfileSource.IProfileSource _router_probe;
        private readonly InternetProbing.InternetProbe _internet_probe;
        private readonly FlagEvaluation.IFlagEvaluator _tunnel_probe;
        private readonly YarkonEventReporter _reporting_client;
        private readonly ISdpChannel<SdpChannelState> _sdp_channel;
        private readonly Authentication.IAuthProvider _ipc_broken_probe;
        private readonly StuckConnecting.IStuckConnectingHealthCheck _stuck_connect_probe;
        private readonly UiProcessHealth.IUiProcessHealthCheck _ui_process_probe;
        private readonly WireGuardHealth.IWireGuardHealthCheck _vpn_host_process_probe;
        private readonly RouteHealth.IRouteHealthCheck _stale_route_probe;
        private readonly VpnService.IVpnServiceHost _state_machine;

        private readonly Timer _health_timer;
        private readonly object _timer_gate = new object();

        /// <summary>
        /// TickCount64 of the last router or internet event. Zero means none was sent yet, because
        /// ShouldSendEventInternal treats zero as "never".
        /// </summary>
        private long _last_chain_event_time;
        private long _last_tunnel_event_time;
        /// <summary>
        /// Each flag is true while the current failure of its probe has been reported, and is
        /// cleared when that probe next returns null.
        /// </summary>
        private bool _ipc_broken_cat4_reported;
        private bool _ui_process_cat4_reported;
        private bool _vpn_host_process_cat4_reported;
        private bool _stale_route_reported;
        private long _last_dpc_get_event_time;
        private long _last_dpc_execute_event_time;

        /// <summary>
        /// Starts at construction time, so the first tick's gap is measured from the constructor.
        /// With the 60 s default, that gap stays under the wake threshold.
        /// </summary>
        private long _last_tick_tick64 = Environment.TickCount64;
        /// <summary>
        /// Halved so that now_tick64 minus it cannot overflow a long, yet the difference stays far
        /// above SleepWakeSettleMs. A stuck connect at start-up is therefore not held back by the
        /// settle window.
        /// </summary>
        private long _last_sleep_wake_tick64 = long.MinValue / 2;
        /// <summary>
        /// Counts state-change events that OnVpnStateChanged treats as transitions. It is read and
        /// incremented with Interlocked.
        /// </summary>
        private long _sdp_transition_marker;
        /// <summary>
        /// -1 cannot equal the marker, which starts at 0 and only grows, so -1 means no transition
        /// has had its stuck connect reported.
        /// </summary>
        private long _stuck_connect_inspected_transition = -1L;
        /// <summary>
        /// The channel's LastConnectFailure captured at the most recent counted transition.
        /// </summary>
        private SdpConnectFailure _sdp_failure_at_transition;

        public ConnectivityHealthMonitor(
            ProfileSource.IProfileSource router_probe,
            InternetProbing.InternetProbe internet_probe,
            FlagEvaluation.IFlagEvaluator tunnel_probe,
            YarkonEventReporter reporting_client,
            ISdpChannel<SdpChannelState> sdp_channel,
            Authentication.IAuthProvider ipc_broken_probe,
            StuckConnecting.IStuckConnectingHealthCheck stuck_connect_probe,
            UiProcessHealth.IUiProcessHealthCheck ui_process_probe,
            WireGuardHealth.IWireGuardHealthCheck vpn_host_process_probe,
            RouteHealth.IRouteHealthCheck stale_route_probe,
            VpnService.IVpnServiceHost state_machine)
            : this(router_probe, internet_probe, tunnel_probe, reporting_client, sdp_channel,
                ipc_broken_probe, stuck_connect_probe, ui_process_probe, vpn_host_process_probe,
                stale_route_probe, state_machine, HealthCheckIntervalMs)
        {
        }

        /// <summary>
        /// Takes the first-tick delay as a parameter and does all the wiring.
        /// </summary>
        internal ConnectivityHealthMonitor(
            ProfileSource.IProfileSource router_probe,
            InternetProbing.InternetProbe internet_probe,
            FlagEvaluation.IFlagEvaluator tunnel_probe,
            YarkonEventReporter reporting_client,
            ISdpChannel<SdpChannelState> sdp_channel,
            Authentication.IAuthProvider ipc_broken_probe,
            StuckConnecting.IStuckConnectingHealthCheck stuck_connect_probe,
            UiProcessHealth.IUiProcessHealthCheck ui_process_probe,
            WireGuardHealth.IWireGuardHealthCheck vpn_host_process_probe,
            RouteHealth.IRouteHealthCheck stale_route_probe,
            VpnService.IVpnServiceHost state_machine,
            int health_check_interval_ms)
        {
            _router_probe = router_probe;
            _internet_probe = internet_probe;
            _tunnel_probe = tunnel_probe;
            _reporting_client = reporting_client;
            _sdp_channel = sdp_channel;
            _ipc_broken_probe = ipc_broken_probe;
            _stuck_connect_probe = stuck_connect_probe;
            _ui_process_probe = ui_process_probe;
            _vpn_host_process_probe = vpn_host_process_probe;
            _stale_route_probe = stale_route_probe;
            _state_machine = state_machine;
            // Dispose removes this handler; otherwise the state machine keeps a reference to the
            // monitor and keeps calling it.
            _state_machine.StateChanged += OnVpnStateChanged;

            // Period Infinite makes the timer one-shot; OnHealthTick re-arms it in its finally
            // block.
            _health_timer = new Timer(
                OnHealthTick,
                null,
                health_check_interval_ms,
                Timeout.Infinite);

            Log.Info("Connectivity health monitor started");
        }

        private void RunStuckConnectInspection(long now_tick64)
        {
            // A probe exception leaves _stuck_connect_inspected_transition untouched, so the same
            // transition can still be reported on a later tick.
            HealthProbes.HealthProbeResult stuck = null;
            try
            {
                stuck = _stuck_connect_probe.Evaluate();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "ConnectivityHealthMonitor: StuckConnectingProbe threw");
                return;
            }

            // Read after the probe, so the result is matched with the transition current at
            // inspection time.
            var transition = Interlocked.Read(ref _sdp_transition_marker);
            if (stuck == null)
            {
                // A healthy result re-arms reporting, so a later stuck episode within the same
                // transition is reported again.
                _stuck_connect_inspected_transition = -1L;
                return;
            }

            if (_stuck_connect_inspected_transition == transition)
            {
                return; // this transition was already reported
            }

            // Right after a wake the connect attempt gets time to settle.
            if (now_tick64 - _last_sleep_wake_tick64 < SleepWakeSettleMs)
            {
                // Returning here does not mark the transition, so the report is retried on the
                // next tick after the settle window has passed.
                Log.Trace("Stuck connect not reported yet, the device woke less than 90 seconds ago");
                return;
            }

            try
            {
                // Only a true result marks the transition. False, from chain dedup or from a
                // gateway dial still within its timeout, leaves it open for the next tick.
                if (ReportStuckConnect(stuck.StateAgeSec))
                {
                    _stuck_connect_inspected_transition = transition;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "ConnectivityHealthMonitor: unexpected error reporting a stuck connect");
            }
        }

        // Router and internet failures win over the local causes. Returns false when
        // we need to keep waiting.
        private bool ReportStuckConnect(int? stuck_interval_seconds)
        {
            var now = DateTime.UtcNow;
            // When router or internet is down, that layer's delegate decides the outcome. Its
            // dedup result, not the stuck state, becomes the return value.
            var (chain_layer, chain_report) = DetermineChainLayerReport();

            if (chain_layer != null)
            {
                Log.Info($"Stuck connecting for {stuck_interval_seconds} seconds, blaming {chain_layer}");
                return chain_report(now);
            }

            // Null here means the failure is the one already present at the last transition, so it
            // is not blamed again.
            var last_failure = GetLatestSdpConnectFailure();

            var sdp_connecting = _sdp_channel.State == SdpChannelState.Connecting;
            // A fresh ConnectionTimeout while SDP is still connecting makes the gateway the
            // suspect, whatever the dial status says.
            var gateway_attempt_likely_lost = sdp_connecting
                && last_failure?.Error == SdpError.ConnectionTimeout;
            var gateway_status = _state_machine.GatewayDialStatus;

            // Traced cases: SDP not connecting, or connecting with the dial Disconnected, blames
            // SDP. SDP connecting with the dial Connecting waits and returns false. Any other dial
            // status, or a likely-lost attempt, blames the gateway.
            if (!gateway_attempt_likely_lost && (!sdp_connecting || gateway_status == GatewayDial.ApplyResult.Disconnected))
            {
                Log.Info($"Stuck connecting for {stuck_interval_seconds} seconds, blaming Cat3_Sdp");
                ReportSdpConnectFailure(now, last_failure);
                return true;
            }
            else if (!gateway_attempt_likely_lost && gateway_status == GatewayDial.ApplyResult.Connecting)
            {
                Log.Trace("Stuck connect not reported yet, the gateway dial is within its timeout");
                return false;
            }
            else
            {
                Log.Info($"Stuck connecting for {stuck_interval_seconds} seconds, blaming Cat5_Gateway");
                ReportGatewayDialFailed(now);
                return true;
            }
        }

        // The channel's last connect failure, or null when it is the one already seen
        // at the last state transition.
        private SdpConnectFailure GetLatestSdpConnectFailure()
        {
            var last_failure = _sdp_channel.LastConnectFailure;

            // Volatile.Read pairs with the Volatile.Write in OnVpnStateChanged, so the snapshot is
            // read fresh rather than from a cached value.
            if (last_failure != Volatile.Read(ref _sdp_failure_at_transition))
            {
                return last_failure;
            }

            return null;
        }

        private void ReportSdpConnectFailure(DateTime now, SdpConnectFailure failure)
        {
            // A null failure is reported as SdpError.Unknown with a null host address.
            var (error_code, error_message) = ErrorExtractor.Get(failure?.Error ?? SdpError.Unknown);
            _reporting_client.ReportEvent(ReportingEventV2.BuildSdpConnectFailedEvent(
                now,
                failure?.HostAddress,
                (error_code, error_message),
                _sdp_channel.SdpAddress));
            Log.Info($"SDP connect failed event emitted: errorCode={error_code}");
        }

        private void ReportGatewayDialFailed(DateTime now)
        {
            // The gateway details come from the state machine; the error code is always
            // ConnectFailedUnknown.
            var (protocol, gateway_address, server_port, gateway_id) = _state_machine.GetGatewayInfo();
            var (error_code, error_message) = ErrorExtractor.Get(GwError.ConnectFailedUnknown);
            _reporting_client.ReportEvent(ReportingEventV2.BuildGtwConnectFailedEvent(
                now, protocol, gateway_address, server_port, gateway_id,
                (error_code, error_message)));
            Log.Info($"Gateway connect failed event emitted: errorCode={error_code}");
        }

        // ── IDpcEventReporter ──────────────────────────────────────────────────

        public void LogMessage(string dpcState)
        {
            try
            {
                Log.Trace($"DPC get-policy failure detected: dpcState={dpcState}");

                // Both chain probes run synchronously here. If either layer is down, the
                // get-policy event is dropped without touching its dedup timestamp.
                var (suppressed_by, _) = DetermineChainLayerReport();
                if (suppressed_by != null)
                {
                    Log.Info($"Suppressing Cat 4 DPC get-policy event, suppressedBy={suppressed_by}");
                    return;
                }

                // Checked after suppression, so a suppressed call does not consume the 60 s
                // window.
                if (!ShouldSendEvent(ref _last_dpc_get_event_time))
                {
                    return;
                }

                var (error_code, error_message) = ErrorExtractor.Get(DpcError.GetPolicyFailedUnknown);
                _reporting_client.ReportEvent(
                    ReportingEventV2.BuildGetDPCPolicyFailedEvent(DateTime.UtcNow,
                        dpcState, (error_code, error_message)));

                Log.Info($"DPC get-policy failed event emitted: errorCode={error_code}, " +
                         $"dpcState={dpcState}");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "ConnectivityHealthMonitor: unexpected error in OnDpcGetPolicyFailure");
            }
        }

        /// <summary>
        /// Not chain-suppressed, and the event carries the caller's detected_utc rather than the
        /// current time.
        /// </summary>
        public void ReportDpcError(DpcError error_kind, string outcome_type, DateTime detected_utc)
        {
            try
            {
                Log.Trace($"DPC execute-policy failure detected: errorKind={error_kind}, " +
                          $"outcomeType={outcome_type}");

                if (!ShouldSendEvent(ref _last_dpc_execute_event_time))
                {
                    return;
                }

                var (error_code, error_message) = ErrorExtractor.Get(error_kind);
                _reporting_client.ReportEvent(
                    ReportingEventV2.BuildExecuteDPCPolicyFailedEvent(detected_utc,
                        outcome_type, (error_code, error_message)));

                Log.Info($"DPC execute-policy failed event emitted: errorCode={error_code}, " +
                         $"outcomeType={outcome_type}");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "ConnectivityHealthMonitor: unexpected error in OnDpcExecutePolicyFailure");
            }
        }

        /// <summary>
        /// Sends an event only when router or internet is failing, and then only outside the shared
        /// five-minute chain window.
        /// </summary>
        public void Flush()
        {
            try
            {
                Log.Trace("Auth refresh sustained network failure detected");
                ReportDriftedNetworkFailure();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "ConnectivityHealthMonitor: unexpected error in OnAuthRefreshFailed");
            }
        }

        /// <summary>
        /// Same behaviour as Flush, differing only in the trace message.
        /// </summary>
        public void Clear()
        {
            try
            {
                Log.Trace("Device registration sustained network failure detected");
                ReportDriftedNetworkFailure();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "ConnectivityHealthMonitor: unexpected error in OnDeviceRegisterFailed");
            }
        }

        /// <summary>
        /// Order matters: chain suppression, then the tunnel probe, then dedup. The tunnel
        /// timestamp is consumed only when an event is really sent.
        /// </summary>
        public void ReportEvent(string protocol, bool handshake_ever_received,
            TimeSpan uptime, bool is_protocol_fallback = false)
        {
            try
            {
                Log.Trace($"Tunnel degradation detected: protocol={protocol}, " +
                          $"handshakeEverReceived={handshake_ever_received}, " +
                          $"uptime={uptime}, isProtocolFallback={is_protocol_fallback}");

                var (suppressed_by, _) = DetermineChainLayerReport();
                if (suppressed_by != null)
                {
                    Log.Info($"Suppressing Cat 6 Tunnel event, suppressedBy={suppressed_by}");
                    return;
                }

                var failure = _tunnel_probe.RunCheck(
                    handshake_ever_received, is_protocol_fallback);
                if (failure == null)
                {
                    Log.Trace("Tunnel event skipped — probe returned no actionable failure");
                    return;
                }

                if (!ShouldSendEvent(ref _last_tunnel_event_time))
                {
                    return;
                }

                var (error_code, error_message) = ErrorExtractor.Get(failure.Reason);

                _reporting_client.ReportEvent(
                    ReportingEventV2.BuildTunnelStatusFailedEvent(
                        DateTime.UtcNow, (error_code, error_message)));

                Log.Info($"Tunnel status failed event emitted: errorCode={error_code}, " +
                         $"protocol={protocol}, uptime={uptime.TotalSeconds:F1}s");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "ConnectivityHealthMonitor: unexpected error in OnTunnelDegradation");
            }
        }

        // ── Chain layers ───────────────────────────────────────────────────────

        // Finds the first broken layer below the VPN, with the report for it.
        private (string layer, Func<DateTime, bool> report) DetermineChainLayerReport()
        {
            // Router comes first; the internet probe runs only when the router profile succeeded.
            var router_result = _router_probe.GetProfile();
            if (!router_result.Succeeded)
            {
                // The delegate captures the probe result, so reporting later does not probe again.
                return ("Cat1_Router", detected_utc => TryReportRouterStatus(detected_utc, router_result));
            }

            var internet_result = _internet_probe.RunCheck();
            if (!internet_result.Succeeded)
            {
                return ("Cat2_Internet", detected_utc => TryReportInternetStatus(
                    detected_utc, router_result.AdapterType, internet_result));
            }

            // (null, null) means both layers are healthy; callers treat a null layer as "no
            // suppression".
            return (null, null);
        }

        private void ReportDriftedNetworkFailure()
        {
            var (_, report) = DetermineChainLayerReport();
            // Invoking with ?. sends nothing when both layers are healthy.
            report?.Invoke(DateTime.UtcNow);
        }

        private bool TryReportRouterStatus(DateTime detected_utc,
            RouterStatus.RouterStatusResult result)
        {
            // False tells ReportStuckConnect not to mark the transition, so the report is retried
            // on a later tick.
            if (!ShouldSendEventInternal(ref _last_chain_event_time, TransitionalDedupIntervalMs))
            {
                return false;
            }

            var (error_code, error_message) = ErrorExtractor.Get(result.Error.Value);
            _reporting_client.ReportEvent(
                ReportingEventV2.BuildRouterStatusFailedEvent(
                    detected_utc, result.AdapterType, (error_code, error_message)));
            Log.Info($"Router status event emitted: errorCode={error_code}, " +
                     $"connectionType={result.AdapterType}");
            return true;
        }

        private bool TryReportInternetStatus(DateTime detected_utc, string adapter_type,
            InternetStatus.InternetCheckResult result)
        {
            if (!ShouldSendEventInternal(ref _last_chain_event_time, TransitionalDedupIntervalMs))
            {
                return false;
            }

            var (error_code, error_message) = ErrorExtractor.Get(result.Error.Value);
            _reporting_client.ReportEvent(
                ReportingEventV2.BuildInternetStatusFailedEvent(
                    detected_utc, adapter_type, result.Detail,
                    (error_code, error_message)));
            Log.Info($"Internet status event emitted: errorCode={error_code}, " +
                     $"connectionType={adapter_type}, url={result.Detail}");
            return true;
        }

        // ── Timer tick ─────────────────────────────────────────────────────────

        internal void RunHealthCheck()
        {
            // Uses the real clock; RunHealthCheckAt lets a caller supply the tick value instead.
            RunHealthCheckAt(Environment.TickCount64);
        }

        // A tick arriving much later than the interval means the device slept.
        internal void RunHealthCheckAt(long now_tick64)
        {
            // Example: last tick at 10_000, now 100_000, elapsed 90_000 > 75_000, so the wake time
            // is set and stuck reports wait 90 s from here.
            var elapsed = now_tick64 - _last_tick_tick64;
            if (elapsed > WakeGapThresholdMs)
            {
                Log.Info($"Health check gap of {elapsed / 1000L} seconds, the device slept");
                _last_sleep_wake_tick64 = now_tick64;
            }

            // Stored before the probes run, so it still holds this tick's start if a probe report
            // throws.
            _last_tick_tick64 = now_tick64;

            // The stuck-connect inspection runs first. Each probe below catches its own
            // exceptions, but an exception from ReportEvent propagates and skips the probes after
            // it.
            RunStuckConnectInspection(now_tick64);
            RunL2Probe(_ipc_broken_probe.GetAuthToken, ref _ipc_broken_cat4_reported, "IpcBrokenProbe");
            RunL2Probe(_ui_process_probe.Evaluate, ref _ui_process_cat4_reported, "UiProcessProbe");
            RunL2Probe(_vpn_host_process_probe.Evaluate, ref _vpn_host_process_cat4_reported, "VpnHostProcessProbe");
            RunL2Probe(_stale_route_probe.Evaluate, ref _stale_route_reported, "StaleRouteProbe");
        }

        // A null result means healthy and re-arms the report; a failure is reported once per episode.
        private void RunL2Probe(Func<HealthProbes.HealthProbeResult> probe, ref bool reported, string name)
        {
            HealthProbes.HealthProbeResult result;
            try
            {
                // A throwing probe leaves its reported flag unchanged, so one exception neither
                // re-arms nor marks the episode.
                result = probe.Invoke();
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"ConnectivityHealthMonitor: {name} threw");
                return;
            }

            if (result == null)
            {
                reported = false;
                return;
            }

            if (reported)
            {
                return;
            }

            // Includes the VPN host's current connection state, formatted with ToString.
            _reporting_client.ReportEvent(ReportingEventV2.BuildHealthStatusFailedEvent(
                DateTime.UtcNow, result.CheckType, _state_machine.CurrentConnectionState.ToString(),
                result.StateAgeSec, result.Error));
            // Set only after ReportEvent returns. If the send throws, the flag stays false and the
            // failure is retried on the next tick.
            reported = true;
            Log.Info($"Health status failed event emitted: healthCheckType={result.CheckType}, " +
                     $"errorCode={result.Error.Item1}, stateAge={result.StateAgeSec}");
        }

        private void OnHealthTick(object state)
        {
            // Only the timer callback takes this lock, which keeps a late tick from running
            // alongside one that is still checking.
            lock (_timer_gate)
            {
                try
                {
                    RunHealthCheck();
                    // Overwrites the value set at the tick's start, so the next gap is measured
                    // from the end of this check and excludes its duration.
                    _last_tick_tick64 = Environment.TickCount64;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "ConnectivityHealthMonitor: unexpected error in OnHealthTick");
                }
                finally
                {
                    try
                    {
                        // Re-armed in finally, so a failing check still schedules the next one.
                        _health_timer.Change(HealthCheckIntervalMs, Timeout.Infinite);
                    }
                    catch (ObjectDisposedException)
                    {
                        // Timer was disposed mid-tick — nothing to reschedule.
                    }
                }
            }
        }

        // ── Dedup helpers ──────────────────────────────────────────────────────

        private bool ShouldSendEvent(ref long last_event_time)
        {
            return ShouldSendEventInternal(ref last_event_time, DedupIntervalMs);
        }

        /// <summary>
        /// observed_tick is fixed before the loop. If another thread stores a newer time first, the
        /// retry reads it and usually returns false. Example: last 10_000, now 50_000, 60 s window
        /// gives elapsed 40_000 and a skip; at 70_000 the call stores 70_000 and returns true.
        /// </summary>
        private bool ShouldSendEventInternal(ref long last_event_time, int dedup_interval_ms)
        {
            var observed_tick = Environment.TickCount64;
            for (;;)
            {
                var current = Interlocked.Read(ref last_event_time);
                var elapsed = observed_tick - current;
                if (current != 0L && elapsed < dedup_interval_ms)
                {
                    Log.Trace($"Event skipped (dedup): {elapsed}ms since last event");
                    return false;
                }

                if (Interlocked.CompareExchange(ref last_event_time, observed_tick, current) == current)
                {
                    return true;
                }
            }
        }

        // ── Cleanup ────────────────────────────────────────────────────────────

        public void Dispose()
        {
            // A tick already running may finish after this; its Change call then throws
            // ObjectDisposedException, which OnHealthTick ignores.
            _state_machine.StateChanged -= OnVpnStateChanged;
            _health_timer.Dispose();
        }

        // Records the SDP connect failure current at each counted state transition.
        private void OnVpnStateChanged(object sender, StateMachineBase2<VPNConnectionState, VpnConnectionTrigger>.StateChangedEventArgs e)
        {
            // Counted unless both states are Connected or Error. Connected to Error is not
            // counted; Disconnected to Connecting is.
            if (!IsConnectedOrFailed(e.PreviousState) || !IsConnectedOrFailed(e.NewState))
            {
                // The snapshot is written before the marker moves, so GetLatestSdpConnectFailure
                // treats this failure as already seen.
                Volatile.Write(ref _sdp_failure_at_transition, _sdp_channel.LastConnectFailure);
                Interlocked.Increment(ref _sdp_transition_marker);
            }
        }

        // Moves between these states are not counted as transitions.
        private static bool IsConnectedOrFailed(VPNConnectionState state)
        {
            return state == VPNConnectionState.Connected || state == VPNConnectionState.Error;
        }
    }
}
