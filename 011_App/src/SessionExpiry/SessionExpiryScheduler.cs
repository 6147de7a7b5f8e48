using System;
using System.Collections.Generic;
using System.Timers;
using App.Ipc;
using NLog;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using Timer = System.Timers.Timer;

namespace SessionExpiry
{
    /// <summary>
    /// Evaluates the current user's local-time session expiry and fires
    /// <see cref="ISvcToUiCallbacks.OnSessionExpiring"/> when a threshold is crossed.
    /// </summary>
    public class SessionExpiryScheduler : IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Must stay sorted from largest to smallest offset: Evaluate fires the last crossed index,
        /// and the last entry is the one MarkAlreadyPastCrossedUnderLock always leaves open.
        /// </summary>
        private static readonly TimeSpan[] ThresholdOffsets =
        {
            TimeSpan.FromHours(24),
            TimeSpan.FromHours(2),
            TimeSpan.FromMinutes(30),
        };

        /// <summary>
        /// Re-arming with a session end closer than this to the current one keeps the
        /// already-crossed thresholds.
        /// </summary>
        private static readonly TimeSpan DriftGraceWindow = TimeSpan.FromSeconds(1);

        private readonly IHolder<ISvcToUiCallbacks> _callbacksRef;
        private readonly Func<DateTime> _nowProvider;
        private readonly Timer _evaluationTimer;
        private readonly object _sync = new object();
        /// <summary>
        /// One flag per entry in ThresholdOffsets, same index; a set flag means that threshold has
        /// already been handled for the current session end.
        /// </summary>
        private readonly bool[] _crossed = new bool[ThresholdOffsets.Length];

        private DateTime _sessionEndLocal = DateTime.UnixEpoch;
        private bool _isArmed;
        private bool _suspended;
        private bool _isDisposed;

        private ISvcToUiCallbacks Callbacks => _callbacksRef?.GetValue();

        internal bool IsArmed
        {
            get
            {
                lock (_sync)
                {
                    return _isArmed;
                }
            }
        }

        internal bool IsTimerRunning
        {
            get
            {
                lock (_sync)
                {
                    return _evaluationTimer.Enabled;
                }
            }
        }

        public SessionExpiryScheduler(IHolder<ISvcToUiCallbacks> callbacksRef)
            : this(callbacksRef, () => DateTime.Now)
        {
        }

        /// <summary>
        /// Creates a scheduler that delivers signals through the given callback registration.
        /// </summary>
        /// <param name="callbacksRef">Registration of the UI's callback endpoint; its
        /// <see cref="IHolder{T}.GetValue"/> is invoked at delivery time to
        /// obtain the current connection, tolerating reconnections and detached UIs.</param>
        /// <param name="nowProvider">Clock source used for evaluation.</param>
        internal SessionExpiryScheduler(
            IHolder<ISvcToUiCallbacks> callbacksRef,
            Func<DateTime> nowProvider)
        {
            _callbacksRef = callbacksRef;
            _nowProvider = nowProvider;
            // Evaluates once a minute, so a warning can arrive up to a minute after its threshold.
            _evaluationTimer = new Timer(TimeSpan.FromMinutes(1).TotalMilliseconds) { AutoReset = true };
            _evaluationTimer.Elapsed += OnEvaluationTimerElapsed;
        }

        /// <summary>
        /// Arms the scheduler for the supplied session end time. Arming with a different end
        /// time clears prior "already crossed" bookkeeping so a fresh login evaluates afresh.
        /// </summary>
        /// <param name="sessionEndLocal">Session end, in local time.</param>
        /// <param name="delayIfDue">When <c>true</c>, the -24h and -2h thresholds that are already
        /// in the past at arm time are marked as crossed instead of fired, so stale notifications
        /// are not delivered.</param>
        public void Arm(DateTime sessionEndLocal, bool delayIfDue)
        {
            List<TimeSpan> alreadyPast = null;
            lock (_sync)
            {
                if (_isDisposed)
                {
                    return;
                }

                // A new end time within 1 second of the current one keeps the crossed flags, so
                // re-arming with the same login does not repeat warnings; 2 seconds or more, or a
                // first arm, starts fresh.
                if (!_isArmed || (sessionEndLocal - _sessionEndLocal).Duration() >= DriftGraceWindow)
                {
                    Array.Clear(_crossed, 0, _crossed.Length);
                    _sessionEndLocal = sessionEndLocal;
                    if (delayIfDue)
                    {
                        // Mark thresholds already past as crossed so no stale notification fires.
                        alreadyPast = MarkAlreadyPastCrossedUnderLock();
                    }
                }

                _isArmed = true;
                // Stop before Start restarts the one-minute interval from now; while suspended the
                // timer stays off until Resume.
                _evaluationTimer.Stop();
                if (!_suspended)
                {
                    _evaluationTimer.Start();
                }

                var skipped = alreadyPast == null
                    ? string.Empty
                    : " Already past at arm, skipped: "
                      + string.Join("/", alreadyPast.ConvertAll(v => FormatOffset(v))) + ".";
                Logger.Info(
                    $"Session-expiry scheduler armed. Session end (local): {_sessionEndLocal:yyyy-MM-dd HH:mm:ss}. " +
                    $"Thresholds at -24h/-2h/-30m.{skipped}");
            }

            // Called outside the lock so thresholds already due fire right away without waiting a
            // full minute.
            Evaluate();
        }

        /// <summary>
        /// Disarms the scheduler and clears internal state so that no further callbacks fire
        /// until the next <see cref="Arm"/>.
        /// </summary>
        public void Disarm()
        {
            lock (_sync)
            {
                if (!_isArmed)
                {
                    return;
                }

                _isArmed = false;
                _sessionEndLocal = DateTime.UnixEpoch;
                Array.Clear(_crossed, 0, _crossed.Length);
                _evaluationTimer.Stop();
            }

            Logger.Info("Session-expiry scheduler disarmed.");
        }

        /// <summary>
        /// Pauses evaluation while the device is suspended; no periodic wakes occur.
        /// </summary>
        public void Suspend()
        {
            lock (_sync)
            {
                _suspended = true;
                _evaluationTimer.Stop();
            }

            Logger.Trace("Device suspended; pausing session-expiry evaluation.");
        }

        /// <summary>
        /// Resumes evaluation after device resume and evaluates the thresholds right away.
        /// </summary>
        public void Resume()
        {
            lock (_sync)
            {
                if (_isDisposed)
                {
                    return;
                }

                _suspended = false;
                if (_isArmed)
                {
                    _evaluationTimer.Start();
                }
            }

            Logger.Info(
                "Device resumed; recalculating session-expiry thresholds.");

            Evaluate();
        }

        /// <summary>
        /// Evaluates all thresholds against the current clock and fires one notification for
        /// the latest newly crossed threshold. Safe to call repeatedly; idempotent per threshold.
        /// </summary>
        internal void Evaluate()
        {
            SessionExpiryThreshold firedThreshold;
            DateTime endUtc;
            List<int> firedOffsetIndices = null;
            lock (_sync)
            {
                if (_isDisposed || !_isArmed || _suspended)
                {
                    return;
                }

                var now = _nowProvider();
                // Also reached when a past end time is armed; the scheduler then disarms itself
                // and needs a new Arm.
                if (now >= _sessionEndLocal)
                {
                    // The session has already ended; disarm without a callback.
                    Logger.Warn(
                        $"Session already expired on evaluation (end: {_sessionEndLocal:yyyy-MM-dd HH:mm:ss}); " +
                        $"no pre-expiry notification. Disarming.");
                    _isArmed = false;
                    _sessionEndLocal = DateTime.UnixEpoch;
                    Array.Clear(_crossed, 0, _crossed.Length);
                    _evaluationTimer.Stop();
                    return;
                }

                for (var i = 0; i < ThresholdOffsets.Length; i++)
                {
                    // A threshold counts as crossed once now reaches end minus offset; for an end
                    // at 18:00, the -2h threshold is crossed from 16:00.
                    if (now < _sessionEndLocal - ThresholdOffsets[i] || _crossed[i])
                    {
                        continue;
                    }

                    _crossed[i] = true;
                    (firedOffsetIndices ??
                     (firedOffsetIndices = new List<int>()))
                        .Add(i);
                }

                if (firedOffsetIndices == null)
                {
                    return;
                }

                // Fire the LATEST warning among the crossings (the -30m if the clock jumped past
                // several at once). Only one ever reaches the UI; the other crossed flags stay
                // set so they are not replayed on every tick.
                firedThreshold = MapOffsetIndex(firedOffsetIndices[firedOffsetIndices.Count - 1]);
                // The end is converted to UTC for the notification while still under the lock,
                // since Disarm can reset _sessionEndLocal.
                endUtc = _sessionEndLocal.ToUniversalTime();
            }

            // Delivery runs outside the lock so a slow or blocking UI call does not hold up Arm,
            // Disarm or the timer.
            if (!TryFireSignal(firedThreshold, endUtc))
            {
                // Delivery failed (UI detached or transport error); clear the crossed flag for
                // those thresholds so the next tick re-evaluates and retries once the UI
                // reattaches. Otherwise the once-per-threshold rule would silently drop warnings.
                lock (_sync)
                {
                    foreach (var i in firedOffsetIndices)
                    {
                        _crossed[i] = false;
                    }
                }
            }
        }

        /// <summary>
        /// Timer callbacks run on a pool thread; exceptions are logged here so a failing tick does
        /// not stop later ticks.
        /// </summary>
        private void OnEvaluationTimerElapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                Evaluate();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Session-expiry evaluator tick failed.");
            }
        }

        /// <summary>
        /// Pushes the signal through the current UI callback connection.
        /// </summary>
        /// <returns><c>true</c> when the signal was delivered; <c>false</c> when no
        /// UI is attached or the transport failed. The caller treats <c>false</c> as
        /// "threshold should re-evaluate on the next tick" by clearing the crossed flag.</returns>
        private bool TryFireSignal(SessionExpiryThreshold threshold, DateTime endUtc)
        {
            // Fetched on every delivery so a reconnected UI gets the signal and a detached one
            // yields null.
            var callback = Callbacks;
            if (callback == null)
            {
                Logger.Warn(
                    $"No UI attached; session-expiring notification (threshold: {threshold}) " +
                    $"was not delivered and will be retried on the next evaluation.");
                return false;
            }

            try
            {
                Logger.Info(
                    $"Sending session-expiring notification (threshold: {threshold}).");
                callback.OnSessionExpiring(new SessionExpiringNotification
                {
                    Threshold = threshold,
                    SessionEndUtc = endUtc,
                });
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex,
                    "Failed to send session-expiring notification; will retry on the next evaluation.");
                return false;
            }
        }

        /// <summary>
        /// Must be called while holding _sync; returns null when no threshold was already past.
        /// </summary>
        private List<TimeSpan> MarkAlreadyPastCrossedUnderLock()
        {
            List<TimeSpan> alreadyPast = null;
            var now = _nowProvider();
            // The last (-30m) threshold is left for evaluation so it can still fire.
            for (var i = 0; i < ThresholdOffsets.Length - 1; i++)
            {
                if (now >= _sessionEndLocal - ThresholdOffsets[i])
                {
                    _crossed[i] = true;
                    (alreadyPast ??
                     (alreadyPast = new List<TimeSpan>()))
                        .Add(ThresholdOffsets[i]);
                }
            }

            return alreadyPast;
        }

        private static string FormatOffset(TimeSpan offset)
        {
            // 24h and 2h format as "-24h" and "-2h"; 30 minutes formats as "-30m".
            return offset.TotalHours >= 1
                ? $"-{offset.TotalHours:0}h"
                : $"-{offset.TotalMinutes:0}m";
        }

        /// <summary>
        /// Indices follow the order of ThresholdOffsets; any index past 1 maps to the 30-minute
        /// threshold.
        /// </summary>
        private static SessionExpiryThreshold MapOffsetIndex(int index)
        {
            switch (index)
            {
                case 0: return SessionExpiryThreshold.Before24Hours;
                case 1: return SessionExpiryThreshold.Before2Hours;
                default: return SessionExpiryThreshold.Before30Minutes;
            }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            lock (_sync)
            {
                if (_isDisposed)
                {
                    return;
                }

                _isDisposed = true;
                _isArmed = false;
                // The handler is unhooked before Stop and Dispose so a tick already queued does
                // not call into a disposed scheduler; Evaluate also returns early once _isDisposed
                // is set.
                _evaluationTimer.Elapsed -= OnEvaluationTimerElapsed;
                _evaluationTimer.Stop();
                _evaluationTimer.Dispose();
            }
        }
    }
}
