/*
 * Decides when the app's environment moves to its China partner and when it moves back to the
 * Global one. License updates arrive through the global-config subscription, network changes
 * through OnNetworkChangedAsync, VPN state edges through the registered service callback, and
 * session starts through the session listener. Each input feeds one of two paths: a forward
 * evaluation that runs geo-detection and then SwitchToChinaAsync, or a revert through
 * RevertToGlobalAsync. Flag state is guarded by the _switchGate monitor, while _switchLock keeps
 * whole switches one at a time across awaits. After a committed environment change the SDP channel
 * is reopened, and a VPN reconnect follows when the tunnel is not down.
 */
using ChannelManagement;
using ChinaDetection;
using ChinaLocation;
using EnvironmentUpdates;
using EventReporting;
using ChinaProbeResults;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.EventReporters;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.SwgAlwaysOn;
using DorlaTor.Core.Vpn;
using SessionEvents;
using SettingsStorage;
using SignInClient;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using VpnService;
using ApplyResult = global::ChinaConnectivity.ChinaCheckTrigger;
using ConfigurationManager = DorlaTor.Core.ConfigurationManager;

namespace ChinaConnectivity
{
    /// <summary>
    /// China ENV switch orchestrator.
    /// Swaps the ENV to its China partner when a China network is detected under a China license,
    /// and reverts to the Global env when the license goes away or detection reports not-in-China.
    /// </summary>
    public sealed class ChinaConnectivityManager : ChinaConnectivityContracts.ChinaConnectivityManager, IVpnSvcCallback, ISessionListener, IDisposable
    {
        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Source of DetectAsync results for the forward decision and of ShouldRefresh for the
        /// WireGuard re-probe in HandleConnectionState.
        /// </summary>
        private readonly ChinaGeoDetector _chinaGeoDetector;
        private readonly ChinaLicenseState _chinaLicenseState;
        private readonly ISignInClient _swg;
        private readonly IEnvironmentUpdater _envSwitcher;
        private readonly IIdentityProvider _sessionIds;
        private readonly IVpnServiceHost _vpnSvc;
        private readonly EventReporterBase _yarkonReporter;
        private readonly IChannelManager _sdpV2Manager;
        private readonly Lazy<ISdpChannel<SdpChannelState>> _sdpChannelLazy;
        /// <summary>
        /// Async gate held across awaits for an entire forward or reverse switch, so only one
        /// switch runs at a time; it is released in the finally block of each switch method.
        /// </summary>
        private readonly SemaphoreSlim _switchLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// True while the background loop in TriggerPostLicenseGrantEvaluation is running; together
        /// with _queuedForwardTrigger it folds overlapping requests into one rerun that uses the
        /// latest trigger.
        /// </summary>
        private bool _runDetectionInflight;
        private ApplyResult? _queuedForwardTrigger;
        /// <summary>
        /// Monitor for the flag fields below; it is only held for short synchronous sections and
        /// never across an await, which is why _switchLock exists separately.
        /// </summary>
        private readonly object _switchGate = new object();
        /// <summary>
        /// Last license value seen from the config subscription; null means none has arrived yet,
        /// and OnChinaLicenseMissing forces it to false.
        /// </summary>
        private bool? _lastSeenLicense;
        /// <summary>
        /// Whether the current environment is a China partner; the finally blocks resync it from
        /// the environment that is actually applied, not from how far a switch got.
        /// </summary>
        private bool _inChinaMode;
        /// <summary>
        /// Set when a forward evaluation had to be deferred (detection skipped, probe routing
        /// failure, VPN disconnecting), so that the next Connected or Disconnected edge, or the
        /// next session start, reruns it; cleared by a NotInChina result, by loss of the license,
        /// or once the China environment is in place.
        /// </summary>
        private bool _rearmPending;
        private bool _disposed;
        /// <summary>
        /// Marks a revert triggered by a missing license; repeated missing-license notifications
        /// return true while it is set, and a grant clears it.
        /// </summary>
        private bool _revertEpisodeActive;

        // ConnectionState diff latch: the callback fan-out may emit the same value twice.
        private VPNConnectionState _lastObservedState = VPNConnectionState.Disconnected;
        /// <summary>
        /// Its token bounds the SDP reopen wait, and Dispose cancels it.
        /// </summary>
        private readonly CancellationTokenSource _disposeCts = new CancellationTokenSource();

        /// <summary>
        /// All dependencies except sdpChannelLazy are required; with a null lazy the post-switch
        /// SDP reopen logs an error and does nothing. globalConfigManager is used only for the
        /// subscription and is not kept.
        /// </summary>
        public ChinaConnectivityManager(
            GlobalConfigManager globalConfigManager,
            ChinaGeoDetector chinaGeoDetector,
            ChinaLicenseState chinaLicenseState,
            ISignInClient swg,
            IEnvironmentUpdater envSwitcher,
            IIdentityProvider sessionIds,
            IVpnServiceHost vpnSvc,
            EventReporterBase yarkonReporter,
            IChannelManager sdpV2Manager,
            Lazy<ISdpChannel<SdpChannelState>> sdpChannelLazy = null)
        {
            if (globalConfigManager == null)
            {
                throw new ArgumentNullException(nameof(globalConfigManager));
            }

            _chinaGeoDetector = chinaGeoDetector ?? throw new ArgumentNullException(nameof(chinaGeoDetector));
            _chinaLicenseState = chinaLicenseState ?? throw new ArgumentNullException(nameof(chinaLicenseState));
            _swg = swg ?? throw new ArgumentNullException(nameof(swg));
            _envSwitcher = envSwitcher ?? throw new ArgumentNullException(nameof(envSwitcher));
            _sessionIds = sessionIds ?? throw new ArgumentNullException(nameof(sessionIds));
            _vpnSvc = vpnSvc ?? throw new ArgumentNullException(nameof(vpnSvc));
            _yarkonReporter = yarkonReporter ?? throw new ArgumentNullException(nameof(yarkonReporter));
            _sdpV2Manager = sdpV2Manager ?? throw new ArgumentNullException(nameof(sdpV2Manager));
            _sdpChannelLazy = sdpChannelLazy;

            // The starting mode comes from the environment already applied, so a process restarted
            // while on a China environment begins in China mode.
            var originalEnv = _envSwitcher.GetUpdateStatus();
            lock (_switchGate)
            {
                // TryGetGlobalEnvironment succeeds only for an environment that has a Global
                // partner, which here means the environment is itself a China one.
                _inChinaMode = ConfigurationManager.TryGetGlobalEnvironment(originalEnv, out _);
            }
            if (_inChinaMode)
            {
                Logger.Info("ChinaConnectivityManager: starting in China mode (current env {Env} is a known China endpoint)",
                    originalEnv);
            }

            globalConfigManager.SubscribeToProperty(cfg => cfg.ChinaLicense, OnGlobalConfigChanged);

            // Every field is assigned before this point, so a callback that arrives right away
            // sees a complete object.
            _vpnSvc.RegisterCallback(this);
        }

        public bool IsInChinaMode
        {
            get
            {
                lock (_switchGate)
                {
                    return _inChinaMode;
                }
            }
        }

        /// <summary>
        /// Forward evaluation entry point; the trigger only changes the reported label and whether
        /// a probe-routing failure is re-driven immediately.
        /// </summary>
        public async Task OnNetworkChangedAsync(CancellationToken ct,
            ApplyResult trigger = ApplyResult.NetworkChange)
        {
            // After Dispose this returns at once; the license is copied under the gate so the
            // remaining checks use one consistent value.
            bool? license;
            lock (_switchGate)
            {
                if (_disposed)
                {
                    return;
                }
                license = _lastSeenLicense;
            }

            // Without an allowed license no detection runs; a revert happens only if the app is
            // currently in China mode.
            if (!_chinaLicenseState.IsLicenseAllowed(license))
            {
                bool inChina;
                lock (_switchGate)
                {
                    inChina = _inChinaMode;
                }
                if (inChina)
                {
                    await RevertToGlobalAsync(ct, "license").ConfigureAwait(false);
                }
                return;
            }

            // The triggered event is sent once the license check passes, before detection,
            // whatever the outcome.
            EmitDetectionTriggeredEvent(trigger);

            ChinaDetectionResult result;
            try
            {
                // Cancellation is rethrown only when it comes from the caller's token; any other
                // exception, including a cancellation raised inside the detector, is logged, and
                // the mode is left unchanged.
                result = await _chinaGeoDetector.DetectAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "China geo-detection threw; skipping ENV-switch decision");
                return;
            }

            if (_chinaLicenseState.IsChinaEnabled)
            {
                EmitChinaDetectionEvents(result);
            }

            // The detector treated the license as off while this manager saw it allowed, so the
            // run is marked for rearm rather than acted on.
            if (result.GetStatus() == ChinaLocationStatus.Skipped && result.GetReason() == "license-disabled")
            {
                lock (_switchGate)
                {
                    _rearmPending = true;
                }
                Logger.Trace("China detection skipped (license feed lagging a grant); forward re-arm deferred");
                return;
            }

            // A probe-routing failure makes the result unusable. It is re-driven at once only for
            // "probe-routing-changed", when the trigger is not VpnStateChange and the VPN is
            // settled on Connected or Disconnected. Because the re-drive itself uses
            // VpnStateChange, a rerun cannot immediately re-drive itself again.
            if (result.GetStatus() == ChinaLocationStatus.Failed && IsProbeRoutingReason(result.GetReason()))
            {
                bool repinNow = trigger != ApplyResult.VpnStateChange &&
                    result.GetReason() == "probe-routing-changed";
                VPNConnectionState live;
                bool reinit;
                lock (_switchGate)
                {
                    // License and dispose are checked again because the detection await happened
                    // since the last check.
                    if (_disposed || !_chinaLicenseState.IsLicenseAllowed(_lastSeenLicense))
                    {
                        return;
                    }
                    live = _vpnSvc.CurrentConnectionState;
                    reinit = repinNow && IsRearmableVpnEdge(live);
                    _rearmPending = true;
                }
                if (reinit)
                {
                    Logger.Trace($"China detection discarded ({result.GetReason()}); state already {live}, re-driving now");
                    // When this runs inside the evaluation loop, _runDetectionInflight is already
                    // true, so the call only queues VpnStateChange and the loop performs one more
                    // pass.
                    TriggerPostLicenseGrantEvaluation(ApplyResult.VpnStateChange);
                    return;
                }
                Logger.Trace($"China detection discarded ({result.GetReason()}); forward re-arm deferred to the " +
                             $"next state edge (now {live})");
                return;
            }

            if (result.IsInChina())
            {
                await SwitchToChinaAsync(ct, "detection").ConfigureAwait(false);
            }
            else
            {
                // Only a definitive NotInChina clears the rearm flag and reverts; other non-China
                // outcomes, such as Failed with another reason, leave both the mode and the flag
                // as they are.
                bool currentlyInChina;
                lock (_switchGate)
                {
                    currentlyInChina = _inChinaMode;
                    if (result.GetStatus() == ChinaLocationStatus.NotInChina)
                    {
                        _rearmPending = false;
                    }
                }

                if (currentlyInChina && result.GetStatus() == ChinaLocationStatus.NotInChina)
                {
                    await RevertToGlobalAsync(ct, "detection").ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Returns true when a revert was queued or a revert episode is already active, and false
        /// when disposed or not in China mode. The license is marked missing and the channel reset
        /// before any state checks.
        /// </summary>
        public bool OnChinaLicenseMissing()
        {
            _chinaLicenseState.MarkLicenseMissing();
            _sdpV2Manager.ResetChannel();

            bool disposed;
            bool inChina = false;
            bool episodeActive = false;
            lock (_switchGate)
            {
                disposed = _disposed;
                if (!disposed)
                {
                    _lastSeenLicense = false;
                    _rearmPending = false;
                    inChina = _inChinaMode;
                    episodeActive = _revertEpisodeActive;
                    // Starting an episode lets a repeated notification that arrives after the
                    // revert has cleared _inChinaMode still return true.
                    if (inChina)
                    {
                        _revertEpisodeActive = true;
                    }
                }
            }

            if (disposed)
            {
                Logger.Warn("China license missing after dispose; no revert accepted");
                return false;
            }
            if (inChina)
            {
                Logger.Info("China license missing; reverting to Global");
                // The revert runs in the background, so this returns without waiting for it.
                QueueRevert();
                return true;
            }
            if (episodeActive)
            {
                Logger.Trace("China license missing re-emitted within an active revert episode; no sign-out");
                return true;
            }
            Logger.Warn("China license missing received while not in China mode; cached chinaLicense=false");
            return false;
        }

        private void EmitDetectionTriggeredEvent(ApplyResult trigger)
        {
            _yarkonReporter.ReportEvent(ReportingEventV2.BuildChinaDetectionTriggeredEvent(DateTime.UtcNow, FormatTrigger(trigger)));
        }

        /// <summary>
        /// Failed results produce a probe-failed event with the reason, definitive results produce
        /// a detected event, and anything else produces no event; latency is truncated to whole
        /// milliseconds.
        /// </summary>
        private void EmitChinaDetectionEvents(ChinaDetectionResult result)
        {
            long computeMs = (long)result.GetTotalLatency().TotalMilliseconds;
            if (result.GetStatus() == ChinaLocationStatus.Failed)
            {
                _yarkonReporter.ReportEvent(ReportingEventV2.BuildChinaProbeFailedEvent(DateTime.UtcNow, result.GetReason(), computeMs));
                return;
            }

            if (result.IsDefinitive())
            {
                _yarkonReporter.ReportEvent(ReportingEventV2.BuildChinaDetectedEvent(DateTime.UtcNow,
                    result.GetProbeResult(), result.IsInChina(), computeMs));
            }
        }

        /// <summary>
        /// Any trigger not listed, NetworkChange included, is reported as "network-change".
        /// </summary>
        private static string FormatTrigger(ApplyResult trigger)
        {
            switch (trigger)
            {
                case ApplyResult.FreshInstall:
                    return "fresh-install";
                case ApplyResult.Manual:
                    return "manual";
                case ApplyResult.VpnStateChange:
                    return "vpn-state-rearm";
                default:
                    return "network-change";
            }
        }

        private void EmitChinaFireflyStoppedEvent(string trigger)
        {
            _yarkonReporter.ReportEvent(ReportingEventV2.BuildChinaFireflyStoppedEvent(DateTime.UtcNow, trigger));
        }

        private void EmitChinaEnvSwitchedEvent(string direction, string trigger, long elapsedMs, string fromEnv, string toEnv)
        {
            _yarkonReporter.ReportEvent(ReportingEventV2.BuildChinaEnvSwitchedEvent(DateTime.UtcNow, direction, trigger, elapsedMs,
                fromEnv, toEnv));
        }

        /// <summary>
        /// Forward switch sequence: disable via SignInAsync(false) when session ids exist, apply
        /// the China environment, verify it took effect, commit the mode, reopen SDP, then
        /// reconnect if the tunnel is not down. Failures along the way restore with
        /// SignInAsync(true).
        /// </summary>
        private async Task SwitchToChinaAsync(CancellationToken ct, string reason)
        {
            bool? license;
            lock (_switchGate)
            {
                license = _lastSeenLicense;
            }
            // Checking the license before waiting means an unlicensed call does not queue behind a
            // running switch.
            if (!_chinaLicenseState.IsLicenseAllowed(license))
            {
                return;
            }

            // If the wait is cancelled it throws before the try block, so the finally block never
            // releases a semaphore that was not acquired.
            await _switchLock.WaitAsync(ct).ConfigureAwait(false);
            bool revertAfterSwitch = false;
            bool environmentUpdateStarted = false;
            bool sdpReopenAttempted = false;
            try
            {
                lock (_switchGate)
                {
                    // Re-checked after acquiring, because a switch that finished while this call
                    // was waiting may already have put the app in China mode.
                    if (_disposed || _inChinaMode)
                    {
                        return;
                    }
                }

                VPNConnectionState vpnState;
                bool disconnecting;
                lock (_switchGate)
                {
                    if (!_chinaLicenseState.IsLicenseAllowed(_lastSeenLicense))
                    {
                        return;
                    }
                    vpnState = _vpnSvc.CurrentConnectionState;
                    disconnecting = IsDisconnecting(vpnState);
                    // While the VPN is Disconnecting the switch is deferred, and the rearm flag
                    // makes HandleConnectionState retry on the next Connected or Disconnected
                    // edge.
                    if (disconnecting)
                    {
                        _rearmPending = true;
                    }
                }
                if (disconnecting)
                {
                    Logger.Info("China ENV switch deferred: VPN is {State}; will re-arm on the next Connected or Disconnected",
                        vpnState);
                    return;
                }

                string currentEnv = _envSwitcher.GetUpdateStatus();
                string chinaEnv = null;
                // Without a China partner for the current environment nothing has changed yet, so
                // aborting here needs no cleanup.
                if (!ConfigurationManager.TryGetChinaEnvironment(currentEnv, ref chinaEnv))
                {
                    Logger.Warn("China ENV switch aborted: current env {Current} has no China partner in the mapping",
                        currentEnv);
                    return;
                }

                // Without session ids only the environment changes; every sign-in call and the
                // stopped event are skipped.
                bool hasSessionIds = _sessionIds.TryGetSessionIds(out string userId, out string tenantId,
                    out string installationId);
                Logger.Info(hasSessionIds ? "China ENV switch (forward): {From} -> {To}" : "China ENV switch (forward, environment only - no session yet): {From} -> {To}",
                    currentEnv, chinaEnv);

                var sw = Stopwatch.StartNew();
                if (hasSessionIds)
                {
                    // If this throws, environmentUpdateStarted is still false, so the finally
                    // block does no SDP reopen and the exception propagates.
                    await _swg.SignInAsync(false, userId, tenantId, installationId, ct).ConfigureAwait(false);
                }

                // Set before the update so that the finally block still reopens SDP if
                // UpdateEnvironment throws or the result is rejected.
                environmentUpdateStarted = true;
                try
                {
                    await _envSwitcher.UpdateEnvironment(chinaEnv).ConfigureAwait(false);
                }
                catch when (hasSessionIds)
                {
                    // CancellationToken.None lets the restore run even when the caller's token
                    // caused the failure; the original exception is then rethrown. Without session
                    // ids the filter fails and the exception propagates unchanged.
                    await ReenableSwgAsync(userId, tenantId, installationId, CancellationToken.None).ConfigureAwait(false);
                    throw;
                }

                // The update can return without applying the target, so the applied environment is
                // read back and compared case-insensitively; on a mismatch the finally block keeps
                // _inChinaMode false.
                if (!string.Equals(_envSwitcher.GetUpdateStatus(), chinaEnv, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Error("China ENV switch rejected: CurrentEnvironment is {Current} after UpdateEnvironment({Target}); re-enabling SWG and aborting before Reconnect",
                        _envSwitcher.GetUpdateStatus(), chinaEnv);
                    if (hasSessionIds)
                    {
                        await ReenableSwgAsync(userId, tenantId, installationId, ct).ConfigureAwait(false);
                    }
                    return;
                }

                lock (_switchGate)
                {
                    // Committed before the SDP reopen and reconnect, so later state checks and
                    // callbacks already see China mode.
                    _inChinaMode = true;
                }
                if (hasSessionIds)
                {
                    EmitChinaFireflyStoppedEvent(reason);
                }

                // Set before the call so that the finally block does not reopen a second time if
                // this or a later step throws.
                sdpReopenAttempted = true;
                await ReopenSdpChannelAfterEnvSwitchAsync().ConfigureAwait(false);

                // Read after the reopen, which can wait up to 5000 ms, so the reconnect decision
                // uses the current state.
                VPNConnectionState stateNow = _vpnSvc.CurrentConnectionState;
                bool disposedNow;
                lock (_switchGate)
                {
                    disposedNow = _disposed;
                }
                if (disposedNow)
                {
                    Logger.Warn("China ENV switch committed without Reconnect: disposed mid-switch");
                }
                else if (ShouldReconnect(stateNow))
                {
                    try
                    {
                        await _vpnSvc.Reconnect("China ENV switch").ConfigureAwait(false);
                    }
                    catch when (hasSessionIds)
                    {
                        await ReenableSwgAsync(userId, tenantId, installationId, CancellationToken.None).ConfigureAwait(false);
                        throw;
                    }
                }
                else
                {
                    Logger.Info("China ENV switch committed without Reconnect: VPN is {State}; FireFly awaits next SDP push",
                        stateNow);
                }
                sw.Stop();
                // Reached on the normal reconnect path, the no-reconnect path and the disposed
                // path alike; the elapsed time covers sign-in, environment update, SDP reopen and
                // reconnect.
                EmitChinaEnvSwitchedEvent("to-china", reason, sw.ElapsedMilliseconds, currentEnv, chinaEnv);
            }
            finally
            {
                // Resyncs from the applied environment. For example, if UpdateEnvironment
                // succeeded but Reconnect threw, the environment is China, so _inChinaMode stays
                // true and the rearm flag is cleared.
                bool onChinaEnv = ConfigurationManager.TryGetGlobalEnvironment(_envSwitcher.GetUpdateStatus(), out _);
                lock (_switchGate)
                {
                    _inChinaMode = onChinaEnv;
                    if (onChinaEnv)
                    {
                        _rearmPending = false;
                        // Covers a license loss that arrived while the switch was in progress; if
                        // another revert was already queued, the later one finds _inChinaMode
                        // false and returns early.
                        revertAfterSwitch = !_disposed && !_chinaLicenseState.IsLicenseAllowed(_lastSeenLicense);
                    }
                }
                // Released before the fallback reopen so that its wait of up to 5000 ms does not
                // hold up other switches.
                _switchLock.Release();
                // Fallback for paths that started the environment update but never reached the
                // normal reopen: an exception from UpdateEnvironment, or a rejected update.
                if (environmentUpdateStarted && !sdpReopenAttempted)
                {
                    try
                    {
                        await ReopenSdpChannelAfterEnvSwitchAsync().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "SDP reopen fallback failed after the China ENV switch");
                    }
                }
            }

            // Queued after the semaphore is released, so the background revert can acquire it.
            if (revertAfterSwitch)
            {
                Logger.Info("China ENV switch completed but license invalidated mid-switch; queuing revert");
                QueueRevert();
            }
        }

        /// <summary>
        /// Reverse switch. A "license" reason skips SignInAsync(false) and the stopped event,
        /// leaving the current policy in place until a Global connection refreshes it; other
        /// reasons disable first, like the forward path.
        /// </summary>
        private async Task RevertToGlobalAsync(CancellationToken ct, string reason)
        {
            bool licenseRevert = string.Equals(reason, "license", StringComparison.Ordinal);
            bool environmentUpdateStarted = false;
            bool sdpReopenAttempted = false;
            // There is no early license check here; the mode check after acquiring the lock
            // decides whether anything happens.
            await _switchLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                lock (_switchGate)
                {
                    if (_disposed || !_inChinaMode)
                    {
                        return;
                    }
                }

                string currentEnv = _envSwitcher.GetUpdateStatus();
                // An environment without a Global partner is not a China one, so only the flag is
                // reset and nothing else changes.
                if (!ConfigurationManager.TryGetGlobalEnvironment(currentEnv, out string globalEnv))
                {
                    Logger.Info("China ENV revert: current env {Current} is not a known China partner; resetting in-china state",
                        currentEnv);
                    lock (_switchGate)
                    {
                        _inChinaMode = false;
                    }
                    return;
                }

                bool hasSessionIds = _sessionIds.TryGetSessionIds(out string userId, out string tenantId,
                    out string installationId);
                Logger.Info(hasSessionIds ? "China ENV switch (reverse): {From} -> {To}" : "China ENV switch (reverse, environment only - no session yet): {From} -> {To}",
                    currentEnv, globalEnv);
                var sw = Stopwatch.StartNew();
                if (!hasSessionIds)
                {
                    Logger.Info("China ENV revert: no session ids yet; committing the environment only");
                }
                else if (licenseRevert)
                {
                    Logger.Info("China license revert: not stopping SWG (make-before-break); FireFly keeps its current policy until a Global connection can refresh it");
                }
                else
                {
                    await _swg.SignInAsync(false, userId, tenantId, installationId, ct).ConfigureAwait(false);
                }

                environmentUpdateStarted = true;
                // Unlike the forward path, a throw here is not followed by a restore; it
                // propagates, and the finally block resyncs the mode and runs the fallback SDP
                // reopen.
                await _envSwitcher.UpdateEnvironment(globalEnv).ConfigureAwait(false);

                // On a rejected update with session ids, SignInAsync(true) is called on every
                // revert path, including license reverts that never called it with false.
                if (!string.Equals(_envSwitcher.GetUpdateStatus(), globalEnv, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Error("China ENV revert rejected: CurrentEnvironment is {Current} after UpdateEnvironment({Target}); re-applying SWG and aborting before Reconnect",
                        _envSwitcher.GetUpdateStatus(), globalEnv);
                    if (hasSessionIds)
                    {
                        await ReenableSwgAsync(userId, tenantId, installationId, ct).ConfigureAwait(false);
                    }
                    return;
                }

                // Reported only when SignInAsync(false) was actually called above.
                if (!licenseRevert && hasSessionIds)
                {
                    EmitChinaFireflyStoppedEvent(reason);
                }

                sdpReopenAttempted = true;
                await ReopenSdpChannelAfterEnvSwitchAsync().ConfigureAwait(false);

                VPNConnectionState stateNow = _vpnSvc.CurrentConnectionState;
                if (ShouldReconnect(stateNow))
                {
                    await _vpnSvc.Reconnect("China ENV switch").ConfigureAwait(false);
                }
                else
                {
                    Logger.Info("China ENV revert committed without Reconnect: VPN is {State}", stateNow);
                }
                sw.Stop();
                EmitChinaEnvSwitchedEvent("to-global", reason, sw.ElapsedMilliseconds, currentEnv, globalEnv);
            }
            finally
            {
                // Only the mode flag is resynced here; the rearm flag is left alone.
                bool onChinaEnv = ConfigurationManager.TryGetGlobalEnvironment(_envSwitcher.GetUpdateStatus(), out _);
                lock (_switchGate)
                {
                    _inChinaMode = onChinaEnv;
                }
                _switchLock.Release();
                if (environmentUpdateStarted && !sdpReopenAttempted)
                {
                    try
                    {
                        await ReopenSdpChannelAfterEnvSwitchAsync().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "SDP reopen fallback failed after the China ENV switch");
                    }
                }
            }
        }

        /// <summary>
        /// Reopens the SDP channel for the new environment and waits at most 5000 ms; channel
        /// errors are logged, not thrown, and a longer reopen keeps running in the background.
        /// </summary>
        private async Task ReopenSdpChannelAfterEnvSwitchAsync()
        {
            const int reopenRetryTimeoutMs = 5000;
            CancellationToken ct;
            bool licenseAllowed;
            lock (_switchGate)
            {
                if (_disposed)
                {
                    return;
                }
                // The token is read under the gate after the dispose check, so it is taken while
                // the source is still live.
                ct = _disposeCts.Token;
                licenseAllowed = _chinaLicenseState.IsLicenseAllowed(_lastSeenLicense);
            }

            // Covers a revert that was rejected and left the app on a China environment with no
            // license: the channel is not reopened there.
            if (!licenseAllowed &&
                ConfigurationManager.TryGetGlobalEnvironment(_envSwitcher.GetUpdateStatus(), out _))
            {
                Logger.Info("SDP reopen skipped: still on a China env without a license; leaving the channel parked");
                return;
            }

            ISdpChannel<SdpChannelState> channel;
            try
            {
                // A null lazy gives a null channel; a factory that throws is logged and ends the
                // reopen.
                channel = _sdpChannelLazy?.Value;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to resolve the SDP channel for the post-switch reopen");
                return;
            }

            if (channel == null)
            {
                Logger.Error("SDP channel unavailable; cannot reopen after the China ENV switch");
                return;
            }

            Task<bool> reopen;
            try
            {
                // Only a synchronous throw lands in this catch; an asynchronous failure surfaces
                // through the task.
                reopen = channel.ReopenAfterEnvSwitchAsync(ct);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to reopen the SDP channel after the China ENV switch");
                return;
            }

            // Observe a later cancelled/faulted result so it does not leave an
            // unobserved task behind after this switch helper returns.
            _ = reopen.ContinueWith(
                LogReopenResult,
                CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion, TaskScheduler.Default);

            // Races the reopen against the timeout. For example, a reopen taking 8000 ms loses
            // after 5000 ms and the log notes it is still in progress. If Dispose cancels the
            // token, the delay completes as cancelled, WhenAny returns it without throwing, and
            // the same log line follows.
            bool completed = reopen == await Task.WhenAny(reopen, Task.Delay(reopenRetryTimeoutMs, ct))
                .ConfigureAwait(false);
            if (!completed)
            {
                Logger.Info($"SDP reopen still in progress after {reopenRetryTimeoutMs} ms; the channel keeps retrying");
            }
        }

        /// <summary>
        /// Runs only for tasks that did not complete successfully, so a task that was not cancelled
        /// must have faulted.
        /// </summary>
        private static void LogReopenResult(Task<bool> reopenTask)
        {
            if (reopenTask.IsCanceled)
            {
                Logger.Warn("SDP reopen after the China ENV switch was cancelled; the channel stays parked");
                return;
            }
            Logger.Error(reopenTask.Exception, "Failed to reopen the SDP channel after the China ENV switch");
        }

        /// <summary>
        /// Restores the earlier disable with SignInAsync(true); its own failure is logged and
        /// swallowed so that the caller's rethrow keeps the original exception.
        /// </summary>
        private async Task ReenableSwgAsync(string userId, string tenantId, string installationId, CancellationToken ct)
        {
            try
            {
                await _swg.SignInAsync(true, userId, tenantId, installationId, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to re-enable SWG after aborted China ENV switch; FireFly may stay disabled until next SDP push");
            }
        }

        /// <summary>
        /// A true value records the grant and opens the channel before anything else; whether the
        /// license is allowed is then asked of the license state, not read from the raw value.
        /// </summary>
        private void OnGlobalConfigChanged(bool? newValue)
        {
            if (newValue == true)
            {
                _chinaLicenseState.MarkLicenseGranted();
                _sdpV2Manager.OpenChannel();
            }

            bool licenseAllowed = _chinaLicenseState.IsLicenseAllowed(newValue);

            bool revert, forwardAllowed;
            bool? previous;
            lock (_switchGate)
            {
                previous = _lastSeenLicense;
                _lastSeenLicense = newValue;
                // A revert is needed only when the license is not allowed and China mode is
                // active; a disallowed license also drops any deferred rearm.
                revert = !licenseAllowed && _inChinaMode;
                if (!licenseAllowed)
                {
                    _rearmPending = false;
                }
                if (newValue == true)
                {
                    _revertEpisodeActive = false;
                }
                // A forward evaluation starts only on a transition into true while not in China
                // mode: null to true or false to true start one, a repeated true does not.
                forwardAllowed = newValue == true && previous != true && !_inChinaMode;
            }

            if (newValue.HasValue)
            {
                // The first value seen (previous null) counts as unchanged; for example false then
                // true reports changed as true.
                bool changed = previous.HasValue && previous != newValue;
                _yarkonReporter.ReportEvent(ReportingEventV2.BuildChinaLicenseReceivedEvent(DateTime.UtcNow, newValue.Value, changed));
            }

            // A revert takes precedence and ends handling, so a forward evaluation is never
            // started alongside it.
            if (revert)
            {
                QueueRevert();
                return;
            }
            if (forwardAllowed)
            {
                TriggerPostLicenseGrantEvaluation(ApplyResult.NetworkChange);
            }
        }

        private void QueueRevert()
        {
            // Fire-and-forget; failures are caught and logged inside RevertFromLicenseAsync.
            _ = Task.Run(RevertFromLicenseAsync);
        }

        private async Task RevertFromLicenseAsync()
        {
            try
            {
                // With CancellationToken.None, the revert waits for the switch lock as long as it
                // takes and cannot be cancelled.
                await RevertToGlobalAsync(CancellationToken.None, "license").ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "China ENV reverse switch failed");
            }
        }

        /// <summary>
        /// Runs forward evaluations on a single background loop. Requests made while it is running
        /// overwrite _queuedForwardTrigger, so three requests during one run lead to a single extra
        /// pass that uses the last trigger.
        /// </summary>
        private void TriggerPostLicenseGrantEvaluation(ApplyResult trigger = ApplyResult.NetworkChange)
        {
            lock (_switchGate)
            {
                if (_runDetectionInflight)
                {
                    _queuedForwardTrigger = trigger;
                    Logger.Trace($"China ENV forward re-evaluation in flight; coalesced {trigger} into it");
                    return;
                }
                _runDetectionInflight = true;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        try
                        {
                            // Exceptions from an evaluation are logged and do not stop the loop,
                            // so queued triggers are still served.
                            await OnNetworkChangedAsync(CancellationToken.None, trigger).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex, "China ENV forward re-evaluation failed");
                        }
                        // The empty-queue check and the clearing of the in-flight flag happen
                        // under the same lock callers use to queue, so a request cannot slip in
                        // between them and be lost.
                        lock (_switchGate)
                        {
                            if (_queuedForwardTrigger == null)
                            {
                                _runDetectionInflight = false;
                                break;
                            }
                            trigger = _queuedForwardTrigger.Value;
                            _queuedForwardTrigger = null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Resets both fields if the loop itself fails, so later triggers can start a
                    // new loop.
                    lock (_switchGate)
                    {
                        _runDetectionInflight = false;
                        _queuedForwardTrigger = null;
                    }
                    Logger.Error(ex, "China ENV forward re-evaluation loop failed");
                }
            });
        }

        void IVpnSvcCallback.OnConnectionStateChanged(VpnConnectionInfo vpnConnectionInfo)
        {
            if (vpnConnectionInfo == null)
            {
                return;
            }
            // Callbacks without info are ignored; otherwise handling goes through the same path
            // that tests call directly.
            HandleConnectionState(vpnConnectionInfo.ConnectionState);
        }

        void IVpnSvcCallback.OnConnectionError(ConnectionErrorType type)
        {
            // No-op: China switching is driven by ConnectionState edges.
        }

        void IVpnSvcCallback.OnVpnNetworksChanged(OnVpnNetworksChangedArgs args)
        {
        }

        void IVpnSvcCallback.OnDeferredVpnNetworkRemoval(OnDeferredVpnNetworkRemovalArgs newValue)
        {
        }

        Task ISessionListener.OnSessionStarting(SettingsStore snapshot)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// A deferred evaluation reruns at session start only when session ids are already
        /// available; the rearm flag is not cleared here but by the outcome of that evaluation.
        /// </summary>
        Task ISessionListener.OnSessionStarted(SettingsStore snapshot)
        {
            bool rearmPending;
            lock (_switchGate)
            {
                rearmPending = !_disposed && _rearmPending;
            }
            if (rearmPending &&
                _sessionIds.TryGetSessionIds(out _, out _, out _))
            {
                TriggerPostLicenseGrantEvaluation(ApplyResult.VpnStateChange);
            }
            return Task.CompletedTask;
        }

        void ISessionListener.OnSessionEnded(SettingsStore snapshot)
        {
        }

        /// <summary>
        /// Decides on each VPN state notification whether to re-drive a revert, rerun a deferred
        /// forward evaluation, or re-probe after a fresh connection.
        /// </summary>
        internal void HandleConnectionState(VPNConnectionState newState)
        {
            bool connectedEdge = false;
            lock (_switchGate)
            {
                // The edge latch only moves when the notified state matches the service's current
                // state, so stale notifications are ignored. For example, Connected followed by a
                // duplicate Connected produces an edge only the first time.
                if (newState == _vpnSvc.CurrentConnectionState)
                {
                    connectedEdge = newState == VPNConnectionState.Connected &&
                        _lastObservedState != VPNConnectionState.Connected;
                    _lastObservedState = newState;
                }
            }

            if (!IsRearmableVpnEdge(newState))
            {
                return;
            }

            bool revertUnlicensed, rearmPending, reprobeCandidate;
            lock (_switchGate)
            {
                if (_disposed)
                {
                    return;
                }
                // A revert is forced only when the license is known and not allowed; a null
                // license never forces one here.
                revertUnlicensed = _inChinaMode && _lastSeenLicense.HasValue &&
                    !_chinaLicenseState.IsLicenseAllowed(_lastSeenLicense);
                rearmPending = !revertUnlicensed && _rearmPending;
                reprobeCandidate = connectedEdge && !revertUnlicensed &&
                    _chinaLicenseState.IsLicenseAllowed(_lastSeenLicense);
            }

            if (revertUnlicensed)
            {
                Logger.Info("VPN Connected while in China mode without a license; re-driving revert");
                QueueRevert();
                return;
            }

            // Re-probe only on a fresh Connected edge with a licensed China environment, when the
            // last protocol was WireGuard and the detector reports that a refresh is due.
            bool reprobe = reprobeCandidate && IsLastProtocolWireGuard() &&
                ConfigurationManager.IsChinaEnvironment(_envSwitcher.GetUpdateStatus()) &&
                _chinaGeoDetector.ShouldRefresh();
            if (!rearmPending && !reprobe)
            {
                return;
            }

            // Both rearm and re-probe use VpnStateChange, which in OnNetworkChangedAsync stops a
            // probe-routing failure from being re-driven immediately.
            TriggerPostLicenseGrantEvaluation(ApplyResult.VpnStateChange);
        }

        private bool IsLastProtocolWireGuard()
        {
            try
            {
                // Item4 of the returned tuple carries the protocol; an InvalidOperationException
                // counts as not WireGuard, while other exceptions propagate.
                return _vpnSvc.GetLastUsedNetworkIdAndName().Item4 == ProtocolType.WireGuard;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        private static bool IsDisconnecting(VPNConnectionState state)
        {
            return state == VPNConnectionState.Disconnecting;
        }

        private static bool IsRearmableVpnEdge(VPNConnectionState state)
        {
            return state == VPNConnectionState.Connected || state == VPNConnectionState.Disconnected;
        }

        private static bool IsProbeRoutingReason(string reason)
        {
            return reason == "probe-routing-changed" || reason == "probe-routing-unknown";
        }

        private static bool ShouldReconnect(VPNConnectionState state)
        {
            // Any state other than Disconnected or Disconnecting, such as Connecting or Connected,
            // counts as live enough to reconnect.
            return state != VPNConnectionState.Disconnected && state != VPNConnectionState.Disconnecting;
        }

        public void Dispose()
        {
            lock (_switchGate)
            {
                // Set first so that paths checking _disposed stop before the callback is removed
                // and the token is cancelled.
                _disposed = true;
            }
            _vpnSvc.UnregisterCallback(this);
            // Cancelling ends any reopen wait still in progress; this does not wait for background
            // switch tasks.
            _disposeCts.Cancel();
            _disposeCts.Dispose();
        }
    }
}
