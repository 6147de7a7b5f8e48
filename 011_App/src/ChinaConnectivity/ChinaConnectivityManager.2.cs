/*
 * Keeps the client on either a global environment or its China partner environment, driven by
 * three inputs: network-change probes, ChinaLicense pushes from the config subscription, and VPN
 * Connected callbacks. Each switch runs under _lifecycleLock and follows a fixed order: turn SWG
 * always-on off, update the environment, confirm the new environment took effect, report, then
 * reconnect the VPN, re-enabling SWG if a step fails or is rejected. The flags in _lock are only
 * touched briefly and never across an await. After every switch attempt, the China-mode flag is
 * re-derived from whichever environment is actually current.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.EventReporters;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.SwgAlwaysOn;
using DorlaTor.Core.Vpn;

namespace ChinaConnectivity
{
    /// <summary>
    /// Owns the China-vs-Global environment switch. A China verdict from the
    /// geo detector moves the client to the China partner environment; a
    /// NotInChina verdict or an invalid China license moves it back to the
    /// global environment. Each switch is followed by a VPN reconnect.
    /// </summary>
    public sealed class ChinaConnectivityManager : ManagerBase, IVpnSvcCallback, IDisposable
    {
        private static readonly Logger s_log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Collaborators are all required; the constructor throws ArgumentNullException for any
        /// null one.
        /// </summary>
        private readonly ChinaGeoDetector _geoDetector;
        private readonly ChinaLicenseState _chinaLicense;
        private readonly SwgController _swg;
        private readonly EnvironmentSwitcher _envSwitcher;
        private readonly SessionIdProvider _sessionIds;
        private readonly VpnServiceClient _vpnSvc;
        private readonly EventReporter _yarkonReporter;

        // Serializes ENV-switches and revert attempts so rapid network-change +
        // license-changed never collide.
        private readonly SemaphoreSlim _lifecycleLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards _prevLicense, _isInChinaMode, _awaitingVpnConnect and _disposed; each access is a
        /// short critical section with no awaits inside.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Last ChinaLicense value pushed by the config subscription; null until the first push,
        /// and later used to recheck the license after a forward switch.
        /// </summary>
        private bool? _prevLicense;
        private bool _isInChinaMode;
        /// <summary>
        /// Set when a forward switch was deferred because the tunnel was down; cleared by a
        /// NotInChina verdict, an invalid license, or reaching China mode.
        /// </summary>
        private bool _awaitingVpnConnect;
        /// <summary>
        /// Checked on entry by OnNetworkChangedAsync, SwitchToGlobalAsync and OnVpnStateChanged.
        /// </summary>
        private bool _disposed;

        public ChinaConnectivityManager(
            GlobalConfigManager globalConfigManager,
            ChinaGeoDetector chinaGeoDetector,
            ChinaLicenseState chinaLicenseState,
            SwgController swg,
            EnvironmentSwitcher envSwitcher,
            SessionIdProvider sessionIds,
            VpnServiceClient vpnSvc,
            EventReporter yarkonReporter)
        {
            // The config manager is only used for the license subscription below and is not
            // stored.
            if (globalConfigManager == null)
                throw new ArgumentNullException(nameof(globalConfigManager));
            _geoDetector = chinaGeoDetector ?? throw new ArgumentNullException(nameof(chinaGeoDetector));
            _chinaLicense = chinaLicenseState ?? throw new ArgumentNullException(nameof(chinaLicenseState));
            _swg = swg ?? throw new ArgumentNullException(nameof(swg));
            _envSwitcher = envSwitcher ?? throw new ArgumentNullException(nameof(envSwitcher));
            _sessionIds = sessionIds ?? throw new ArgumentNullException(nameof(sessionIds));
            _vpnSvc = vpnSvc ?? throw new ArgumentNullException(nameof(vpnSvc));
            _yarkonReporter = yarkonReporter ?? throw new ArgumentNullException(nameof(yarkonReporter));

            var currentEnv = _envSwitcher.GetCurrentEnvironment();
            lock (_lock)
            {
                // The current environment counts as China mode exactly when it maps back to a
                // global partner; the mapped value itself is discarded.
                _isInChinaMode = ConfigurationManager.TryGetGlobalEnvironment(
                    currentEnv, out _);
            }
            if (_isInChinaMode)
                s_log.Info("ChinaConnectivityManager: starting in China mode (current env {Env} is a known China endpoint)", currentEnv);

            // Track license transitions while in-process.
            globalConfigManager.SubscribeToProperty(
                cfg => cfg.ChinaLicense, OnLicenseChanged);

            // A Connected event re-arms a deferred ENV switch.
            _vpnSvc.RegisterCallback(this);
        }

        /// <summary>True when we're currently in China env mode.</summary>
        public bool IsInChinaMode
        {
            get { lock (_lock) return _isInChinaMode; }
        }

        /// <summary>
        /// Re-evaluates the China status on a network-change event.
        /// <paramref name="trigger"/> tags the emitted Yarkon event so the
        /// cause of the probe can be told apart.
        /// </summary>
        public async Task OnNetworkChangedAsync(CancellationToken ct, ChinaCheckTrigger trigger = ChinaCheckTrigger.Default)
        {
            lock (_lock)
            {
                if (_disposed) return;
            }

            // When this check does not pass, no probe runs at all; the only action is a revert
            // with reason "license" if the client is currently in China mode.
            if (!_chinaLicense.CompleteLicenseCheckOnceOrContinue())
            {
                bool inChina;
                lock (_lock) inChina = _isInChinaMode;
                if (inChina)
                    await SwitchToGlobalAsync(ct, "license").ConfigureAwait(false);
                return;
            }

            // The triggered event is sent before the probe, so it appears even when the probe
            // later throws or is cancelled.
            ReportTriggered(trigger);

            GeoDetectionResult result;
            try
            {
                // Only cancellation of the caller's own token propagates; any other exception,
                // including a cancellation from elsewhere, is logged and ends the call with no
                // switch.
                result = await _geoDetector.EvaluateAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Caller-initiated cancellation — let it propagate, no decision made.
                throw;
            }
            catch (Exception ex)
            {
                s_log.Warn(ex, "China geo-detection threw; skipping ENV-switch decision");
                return;
            }

            // The license check is repeated after the awaited probe, and the outcome is reported
            // only if it still passes.
            if (_chinaLicense.CompleteLicenseCheckOnceOrContinue())
                ReportProbeResult(result);

            // A China verdict always goes to the forward path, which rechecks the license and
            // skips the switch if already in China mode.
            if (result.IsInChina())
            {
                await EnterChinaModeAsync(ct, "detection").ConfigureAwait(false);
                return;
            }

            bool wasInChina;
            lock (_lock)
            {
                wasInChina = _isInChinaMode;
                // Only a definitive NotInChina clears the deferral; a Failed or other non-China
                // status leaves both the flag and the current mode unchanged.
                if (result.GetStatus() == DetectionStatus.NotInChina)
                    _awaitingVpnConnect = false;
            }

            // The flag is copied under the lock but the revert runs outside it, and
            // SwitchToGlobalAsync checks the flag again under _lifecycleLock.
            if (wasInChina && result.GetStatus() == DetectionStatus.NotInChina)
                await SwitchToGlobalAsync(ct, "detection").ConfigureAwait(false);
        }

        /// <summary>Builds and enqueues the detection-triggered event.</summary>
        private void ReportTriggered(ChinaCheckTrigger trigger)
        {
            var triggerStr = TriggerToString(trigger);
            _yarkonReporter.ReportEvent(ReportingEventV2.BuildChinaDetectionTriggeredEvent(DateTime.UtcNow, triggerStr));
        }

        /// <summary>Builds and enqueues a probe-outcome event just before acting on it. Timing reflects only the probe stage.</summary>
        private void ReportProbeResult(GeoDetectionResult result)
        {
            // The cast truncates fractional milliseconds, so 1234.9 ms is reported as 1234.
            long elapsedMs = (long)result.GetElapsed().TotalMilliseconds;
            if (result.GetStatus() == DetectionStatus.Failed)
            {
                _yarkonReporter.ReportEvent(ReportingEventV2.BuildChinaProbeFailedEvent(DateTime.UtcNow, result.GetFailReason(), elapsedMs));
                return;
            }
            // A result that neither failed nor has a verdict produces no probe event.
            if (result.HasVerdict())
            {
                _yarkonReporter.ReportEvent(ReportingEventV2.BuildChinaDetectedEvent(DateTime.UtcNow, result.GetFirstSeenLookup(), result.IsInChina(), elapsedMs));
            }
        }

        private static string TriggerToString(ChinaCheckTrigger trigger)
        {
            switch (trigger)
            {
                case ChinaCheckTrigger.FreshInstall: return "fresh-install";
                case ChinaCheckTrigger.ManualReEvaluation: return "manual";
                case ChinaCheckTrigger.VpnStateRearm: return "vpn-state-rearm";
                // Default and any other value not listed are reported as "network-change".
                default: return "network-change";
            }
        }

        /// <summary>FireFly stopped ahead of an ENV switch.</summary>
        private void ReportFireflyStopped(string reason)
        {
            _yarkonReporter.ReportEvent(ReportingEventV2.BuildChinaFireflyStoppedEvent(DateTime.UtcNow, reason));
        }

        /// <summary>ENV-switch completion event. Emitted after successful forward (to-china) and reverse (to-global) switches. durationMs includes the Reconnect.</summary>
        private void ReportEnvSwitched(string direction, string reason, long durationMs, string fromEnv, string toEnv)
        {
            _yarkonReporter.ReportEvent(ReportingEventV2.BuildChinaEnvSwitchedEvent(DateTime.UtcNow, direction, reason, durationMs, fromEnv, toEnv));
        }

        /// <summary>
        /// Forward switch: returns early on a failed license check, a China mode already reached, a
        /// tunnel that is down (arming the deferral), no China partner mapping, or missing session
        /// ids.
        /// </summary>
        private async Task EnterChinaModeAsync(
            CancellationToken ct,
            string reason)
        {
            if (!_chinaLicense.CompleteLicenseCheckOnceOrContinue())
                return;

            // If the token is cancelled while waiting, the exception escapes before the try, so
            // there is nothing to release.
            await _lifecycleLock.WaitAsync(ct).ConfigureAwait(false);
            bool revertAfterRelease = false;
            try
            {
                lock (_lock)
                {
                    // Returning here still runs the finally, which re-derives the flag and
                    // releases the semaphore.
                    if (_isInChinaMode) return;
                }

                VPNConnectionState state;
                bool deferred;
                // Reading the VPN state and setting the deferral under _lock keeps them consistent
                // with OnVpnStateChanged, which reads _awaitingVpnConnect under the same lock.
                lock (_lock)
                {
                    state = _vpnSvc.CurrentConnectionState;
                    deferred = IsVpnTunnelDown(state);
                    if (deferred)
                        _awaitingVpnConnect = true;
                }
                if (deferred)
                {
                    s_log.Info("China ENV switch deferred: VPN is {State}; will re-arm when it leaves the deferred window", state);
                    return;
                }

                var oldEnv = _envSwitcher.GetCurrentEnvironment();
                if (!ConfigurationManager.TryGetChinaEnvironment(oldEnv, out var chinaEnv))
                {
                    s_log.Warn("China ENV switch aborted: current env {Current} has no China partner in the mapping", oldEnv);
                    return;
                }

                if (!_sessionIds.TryGetCurrentSessionIds(out var userId, out var tenantId, out var installationId))
                {
                    s_log.Warn("China ENV switch aborted: session ids unavailable");
                    return;
                }

                s_log.Info("China ENV switch (forward): {From} -> {To}", oldEnv, chinaEnv);

                var sw = Stopwatch.StartNew();
                // If disabling SWG throws, the environment is untouched and the exception
                // propagates without a re-enable.
                await _swg.SetAlwaysOnAsync(false, userId, tenantId, installationId, ct).ConfigureAwait(false);
                try
                {
                    await _envSwitcher.UpdateEnvironment(chinaEnv).ConfigureAwait(false);
                }
                catch
                {
                    // CancellationToken.None is used so that a cancelled caller token cannot skip
                    // restoring SWG.
                    await ReEnableSwgAsync(userId, tenantId, installationId, CancellationToken.None).ConfigureAwait(false);
                    throw;
                }

                // Partner config didn't actually apply, so chinaEnv never became
                // the current env. Re-arm SWG on the env we're staying on and bail.
                if (!string.Equals(_envSwitcher.GetCurrentEnvironment(), chinaEnv, StringComparison.OrdinalIgnoreCase))
                {
                    s_log.Error("China ENV switch rejected: CurrentEnvironment is {Current} after UpdateEnvironment({Target}); re-enabling SWG and aborting before Reconnect", _envSwitcher.GetCurrentEnvironment(), chinaEnv);
                    await ReEnableSwgAsync(userId, tenantId, installationId, ct).ConfigureAwait(false);
                    return;
                }

                // The stopped event is reported only once the new environment is confirmed, just
                // before the reconnect.
                ReportFireflyStopped(reason);
                try
                {
                    await _vpnSvc.Reconnect("China ENV switch").ConfigureAwait(false);
                }
                catch
                {
                    await ReEnableSwgAsync(userId, tenantId, installationId, CancellationToken.None).ConfigureAwait(false);
                    throw;
                }
                // The elapsed time covers disabling SWG, updating the environment and the
                // reconnect.
                sw.Stop();
                ReportEnvSwitched("to-china", reason, sw.ElapsedMilliseconds, oldEnv, chinaEnv);
            }
            finally
            {
                lock (_lock)
                {
                    // Re-deriving the flag from the live environment means a rejected or throwing
                    // switch leaves it false, while a successful one sets it true.
                    _isInChinaMode = ConfigurationManager.TryGetGlobalEnvironment(
                        _envSwitcher.GetCurrentEnvironment(), out _);
                    if (_isInChinaMode)
                    {
                        _awaitingVpnConnect = false;
                        // A license push that arrives mid-switch still sees _isInChinaMode false
                        // and so queues no revert; this rechecks the last pushed value to catch
                        // that case.
                        revertAfterRelease = !_chinaLicense.IsValidForCatchallCapture(_prevLicense);
                    }
                }
                _lifecycleLock.Release();
            }

            // The revert runs on its own task and waits on _lifecycleLock like any other switch,
            // after this call has released it.
            if (revertAfterRelease)
            {
                s_log.Info("China ENV switch completed but license invalidated mid-switch; queuing revert");
                QueueLicenseRevert();
            }
        }

        /// <summary>
        /// Reverse switch: unlike the forward path, it does not check the VPN state and does not
        /// defer.
        /// </summary>
        private async Task SwitchToGlobalAsync(
            CancellationToken ct,
            string reason)
        {
            await _lifecycleLock.WaitAsync(ct).ConfigureAwait(false);

            try
            {
                // If we were never in China, nothing to revert.
                lock (_lock)
                {
                    if (_disposed || !_isInChinaMode) return;
                }

                var oldEnv = _envSwitcher.GetCurrentEnvironment();
                // TryGetGlobalEnvironment yields the global partner of a China environment;
                // without one, the flag is cleared and nothing is switched.
                if (!ConfigurationManager.TryGetGlobalEnvironment(oldEnv, out var globalEnv))
                {
                    s_log.Info("China ENV revert: current env {Current} is not a known China partner; resetting in-china state", oldEnv);
                    lock (_lock) _isInChinaMode = false;
                    return;
                }

                if (!_sessionIds.TryGetCurrentSessionIds(out var userId, out var tenantId, out var installationId))
                {
                    s_log.Warn("China ENV revert aborted: session ids unavailable");
                    return;
                }

                s_log.Info("China ENV switch (reverse): {From} -> {To}", oldEnv, globalEnv);

                var sw = Stopwatch.StartNew();
                // The cancellation token reaches only the semaphore wait and disabling SWG; the
                // environment update and reconnect are not cancellable here.
                await _swg.SetAlwaysOnAsync(false, userId, tenantId, installationId, ct).ConfigureAwait(false);
                await _envSwitcher.UpdateEnvironment(globalEnv).ConfigureAwait(false);

                // Same partner-mismatch guard as the forward path.
                if (!string.Equals(_envSwitcher.GetCurrentEnvironment(), globalEnv, StringComparison.OrdinalIgnoreCase))
                {
                    s_log.Error("China ENV revert rejected: CurrentEnvironment is {Current} after UpdateEnvironment({Target}); re-enabling SWG and aborting before Reconnect", _envSwitcher.GetCurrentEnvironment(), globalEnv);
                    await ReEnableSwgAsync(userId, tenantId, installationId, ct).ConfigureAwait(false);
                    return;
                }

                ReportFireflyStopped(reason);
                // If Reconnect throws, SWG is not re-enabled on this path, and the finally still
                // syncs the flag.
                await _vpnSvc.Reconnect("China ENV switch").ConfigureAwait(false);
                sw.Stop();
                ReportEnvSwitched("to-global", reason, sw.ElapsedMilliseconds, oldEnv, globalEnv);
            }
            finally
            {
                lock (_lock)
                {
                    // Sync flag with whatever env we're in after the attempt —
                    // covers both success (globalEnv) and failure (oldEnv).
                    _isInChinaMode = ConfigurationManager.TryGetGlobalEnvironment(
                        _envSwitcher.GetCurrentEnvironment(), out _);
                }
                _lifecycleLock.Release();
            }
        }

        /// <summary>Re-enables SWG after an aborted ENV switch; never throws.</summary>
        private async Task ReEnableSwgAsync(string userId, string tenantId, string installationId, CancellationToken ct)
        {
            // Exceptions are logged rather than rethrown, so the original exception from a
            // caller's catch block is the one that propagates.
            try
            {
                await _swg.SetAlwaysOnAsync(true, userId, tenantId, installationId, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                s_log.Error(ex, "Failed to re-enable SWG after aborted China ENV switch; FireFly may stay disabled until next SDP push");
            }
        }

        /// <summary>
        /// Reacts to ChinaLicense pushes from GlobalConfigManager.
        ///   invalid while in China: revert to Global in the background.
        ///   false/unset → true while NOT in China: re-evaluate in the background.
        /// </summary>
        private void OnLicenseChanged(bool? chinaLicense)
        {
            bool revert, reevaluate;
            bool? prevTransition;
            // Validity is computed outside the lock; only the flag reads and writes happen inside
            // it.
            bool isValid = _chinaLicense.IsValidForCatchallCapture(chinaLicense);
            lock (_lock)
            {
                prevTransition = _prevLicense;
                _prevLicense = chinaLicense;
                revert = !isValid && _isInChinaMode;
                if (!isValid)
                    _awaitingVpnConnect = false;
                // Re-evaluation runs only on a rising edge to true while not in China: null→true
                // and false→true qualify, true→true does not.
                reevaluate = chinaLicense.GetValueOrDefault() && !prevTransition.GetValueOrDefault() && !_isInChinaMode;
            }

            if (chinaLicense.HasValue)
            {
                // The changed flag is false on the first push (no previous value); a null push
                // sends no event at all.
                _yarkonReporter.ReportEvent(ReportingEventV2.BuildChinaLicenseReceivedEvent(
                    DateTime.UtcNow,
                    chinaLicense.Value,
                    prevTransition.HasValue && prevTransition != chinaLicense));
            }

            // A revert takes precedence, so a single push never queues both tasks.
            if (revert)
            {
                QueueLicenseRevert();
                return;
            }

            if (reevaluate)
                QueueNetworkReevaluation(ChinaCheckTrigger.Default);
        }

        private void QueueLicenseRevert()
        {
            // Fire-and-forget; the task is not awaited and its exceptions are only logged.
            _ = Task.Run(async () =>
            {
                try { await SwitchToGlobalAsync(CancellationToken.None, "license").ConfigureAwait(false); }
                catch (Exception ex) { s_log.Error(ex, "China ENV reverse switch failed"); }
            });
        }

        /// <summary>
        /// Runs a full OnNetworkChangedAsync with no cancellation, tagged with the given trigger.
        /// </summary>
        private void QueueNetworkReevaluation(ChinaCheckTrigger trigger = ChinaCheckTrigger.Default)
        {
            _ = Task.Run(async () =>
            {
                try { await OnNetworkChangedAsync(CancellationToken.None, trigger).ConfigureAwait(false); }
                catch (Exception ex) { s_log.Error(ex, "China ENV forward re-evaluation failed"); }
            });
        }

        /// <summary>Reacts to VPN connection-state transitions.</summary>
        void IVpnSvcCallback.OnConnectionStateChanged(VpnConnectionInfo connectionInfo)
        {
            // A null notification is ignored rather than treated as a state change.
            if (connectionInfo == null) return;
            OnVpnStateChanged(connectionInfo.ConnectionState);
        }

        void IVpnSvcCallback.OnConnectionError(ConnectionErrorType error) { }
        void IVpnSvcCallback.OnVpnNetworksChanged(OnVpnNetworksChangedArgs args) { }
        void IVpnSvcCallback.OnDeferredVpnNetworkRemoval(OnDeferredVpnNetworkRemovalArgs args) { }

        /// <summary>
        /// Re-runs the China evaluation once the VPN is connected again after
        /// an ENV switch was deferred.
        /// </summary>
        internal void OnVpnStateChanged(VPNConnectionState state)
        {
            // Only Connected matters; the deferral stays armed through any other state.
            if (state != VPNConnectionState.Connected)
                return;

            lock (_lock)
            {
                if (_disposed || !_awaitingVpnConnect) return;
                // The flag is not cleared here. Repeated Connected events can queue several
                // re-evaluations, but they are serialized by _lifecycleLock, and the China-mode
                // check stops duplicate switches.
                QueueNetworkReevaluation(ChinaCheckTrigger.VpnStateRearm);
            }
        }

        /// <summary>
        /// States in which an ENV switch is deferred until the VPN is connected.
        /// </summary>
        private static bool IsVpnTunnelDown(VPNConnectionState state)
        {
            // Any state other than these two lets the forward switch proceed immediately.
            return state == VPNConnectionState.Disconnected
                || state == VPNConnectionState.Disconnecting;
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Setting the flag stops later re-evaluations and reverts at their entry checks; tasks
            // already queued or running are not awaited.
            lock (_lock) _disposed = true;
            _vpnSvc.UnregisterCallback(this);
        }
    }
}
