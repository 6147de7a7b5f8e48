/*
 * Keeps NLog's minimum level in step with two values: a configured severity persisted through
 * ILogLevelStore, and an effective severity that a seven-day "extensive trace" window overrides
 * with TRACE. Close opens the window and stores its UTC end, Refresh re-arms it from the stored
 * end or clears a stale one, Open ends it early, and a one-shot timer ends it when due. Every
 * change is applied to NLog and pushed to the UI callback proxy and Faulted subscribers; expiry
 * also raises Connected. syncRoot guards the fields, while store calls, NLog reconfiguration and
 * event invocations run outside the lock.
 */
using System;
using System.Threading;
using App.Configuration;
using App.Files;
using App.Ipc;
using NLog;
using Zenrora.CrossSolution.Logging;
using DorlaTor.Core.Ipc.Client;
using SessionMonitoring;

namespace App.Logging
{
    public class LogLevelService : ISessionMonitor, IDisposable
    {
        private readonly ILogLevelStore logLevelStore;

        private readonly IHolder<ISvcToUiCallbacks> callbacksHolder;

        private static readonly Logger Log;

        private readonly string defaultSeverity;

        private readonly object syncRoot;

        /// <summary>
        /// Level chosen through SetLocationStatus and persisted; restored whenever the trace window
        /// ends.
        /// </summary>
        private string configuredSeverity;

        /// <summary>
        /// Level currently applied: "TRACE" while the window is active, otherwise equal to
        /// configuredSeverity.
        /// </summary>
        private string effectiveSeverity;

        private bool extensiveTraceActive;

        /// <summary>
        /// UTC end of the window, compared with the clock each time the timer fires.
        /// </summary>
        private DateTime extensiveTraceUntilUtc;

        /// <summary>
        /// Created lazily, has no period, and is reused through Change rather than recreated.
        /// </summary>
        private Timer revertTimer;

        private bool disposed;

        private static readonly TimeSpan ExtensiveTraceDuration;

        public event EventHandler Connected;

        public event EventHandler<string> Faulted;

        /// <summary>
        /// Returns the effective severity under the lock; OnCallbacksProxyChanged reads it to
        /// re-send the current level.
        /// </summary>
        public string SessionId
        {
            get
            {
                lock (syncRoot)
                {
                    return effectiveSeverity;
                }
            }
        }

        static LogLevelService()
        {
            Log = global::NLog.LogManager.GetCurrentClassLogger();
            ExtensiveTraceDuration = TimeSpan.FromDays(7);
        }

        public LogLevelService(ILogSettingsLoader logSettingsLoader, ILogLevelStore store, IHolder<ISvcToUiCallbacks> proxy)
        {
            syncRoot = new object();
            logLevelStore = store;
            callbacksHolder = proxy;
            defaultSeverity = logSettingsLoader.Load().DefaultSeverity;
            // A stored level takes precedence; a null read falls back to the default from the
            // loaded settings.
            configuredSeverity = logLevelStore.Read() ?? defaultSeverity;
            effectiveSeverity = configuredSeverity;
            // A newly supplied UI proxy receives the current level; the handler is removed in
            // Dispose.
            callbacksHolder.AddChangedHandler(OnCallbacksProxyChanged);
        }

        public void Refresh()
        {
            // The store is read outside the lock so its I/O never blocks other callers.
            DateTime? traceUntilUtc = logLevelStore.ReadExtensiveTraceUntilUtc();
            bool isWindowActive = false;
            TimeSpan remaining = TimeSpan.Zero;
            lock (syncRoot)
            {
                // Only a future end time re-enters the window: with an end three days ahead,
                // remaining is about three days and the timer is scheduled for that span.
                if (traceUntilUtc.HasValue && DateTime.UtcNow < traceUntilUtc.Value)
                {
                    extensiveTraceActive = true;
                    extensiveTraceUntilUtc = traceUntilUtc.Value;
                    effectiveSeverity = "TRACE";
                    remaining = traceUntilUtc.Value - DateTime.UtcNow;
                    isWindowActive = true;
                }
            }
            if (isWindowActive)
            {
                ApplyMinimumLevel("TRACE");
                BroadcastLogLevelChanged("TRACE");
                ScheduleRevert(remaining);
                Log.Info("Extensive trace window re-armed at startup; reverts in {Remaining}, at {RevertLocalTime} (local)", FormatRemaining(remaining), extensiveTraceUntilUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
            }
            else if (traceUntilUtc.HasValue)
            {
                // A stored end already in the past is cleared and reported as an expiry; with
                // nothing stored, Refresh changes nothing.
                logLevelStore.ClearExtensiveTraceUntilUtc();
                string severity;
                lock (syncRoot)
                {
                    effectiveSeverity = configuredSeverity;
                    severity = configuredSeverity;
                }
                ApplyMinimumLevel(severity);
                BroadcastLogLevelChanged(severity);
                RaiseExpired();
            }
        }

        public void SetLocationStatus(AgentConfig request)
        {
            // The null-conditional chain yields null when any part is missing; any value
            // IsValidSeverity rejects becomes defaultSeverity.
            string severity = sanitizeSeverity(request?.Logging?.Severity);
            SetLogLevel(severity);
        }

        public void Close()
        {
            DateTime traceUntilUtc;
            lock (syncRoot)
            {
                // After Dispose no window is started.
                if (disposed)
                {
                    return;
                }
                // Calling again while a window is active restarts it, moving the end seven days
                // from now and rescheduling the existing timer.
                extensiveTraceActive = true;
                extensiveTraceUntilUtc = DateTime.UtcNow + ExtensiveTraceDuration;
                effectiveSeverity = "TRACE";
                traceUntilUtc = extensiveTraceUntilUtc;
            }
            logLevelStore.WriteExtensiveTraceUntilUtc(traceUntilUtc);
            ApplyMinimumLevel("TRACE");
            BroadcastLogLevelChanged("TRACE");
            Log.Info("Extensive trace window started; reverts in {Remaining}, at {RevertLocalTime} (local)", FormatRemaining(ExtensiveTraceDuration), traceUntilUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
            ScheduleRevert(ExtensiveTraceDuration);
        }

        public void Open()
        {
            // Does nothing unless a window is active.
            EndExtensiveTrace(expired: false);
        }

        public void Dispose()
        {
            lock (syncRoot)
            {
                disposed = true;
                revertTimer?.Dispose();
                revertTimer = null;
            }
            callbacksHolder.RemoveChangedHandler(OnCallbacksProxyChanged);
        }

        private void EndExtensiveTrace(bool expired)
        {
            string severity;
            lock (syncRoot)
            {
                // The flag is cleared under the lock, so when Open and the timer race only the
                // first caller reverts and broadcasts.
                if (!extensiveTraceActive)
                {
                    return;
                }
                extensiveTraceActive = false;
                effectiveSeverity = configuredSeverity;
                severity = configuredSeverity;
            }
            // The timer is paused, not disposed, so a later Close can reuse it.
            StopRevertTimer();
            logLevelStore.ClearExtensiveTraceUntilUtc();
            ApplyMinimumLevel(severity);
            BroadcastLogLevelChanged(severity);
            if (expired)
            {
                Log.Info("Extensive trace window expired; reverting log level to {Severity}", severity);
                RaiseExpired();
            }
            else
            {
                Log.Info("Extensive trace window ended; reverting log level to {Severity}", severity);
            }
        }

        private void SetLogLevel(string severity)
        {
            bool appliesNow;
            lock (syncRoot)
            {
                // A case-insensitive match with the current value skips the store write and the
                // broadcast.
                if (string.Equals(severity, configuredSeverity, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                configuredSeverity = severity;
                // During a window the new level is stored and persisted but applied only when the
                // window ends.
                appliesNow = !extensiveTraceActive;
                if (appliesNow)
                {
                    effectiveSeverity = severity;
                }
            }
            logLevelStore.Write(severity);
            if (appliesNow)
            {
                ApplyMinimumLevel(severity);
                BroadcastLogLevelChanged(severity);
            }
            Log.Info("Log level set to {Severity}", severity);
        }

        private string sanitizeSeverity(string severity)
        {
            if (!NLogSettingsApplier.IsValidSeverity(severity))
            {
                return defaultSeverity;
            }
            return severity;
        }

        private void ApplyMinimumLevel(string severity)
        {
            NLogSettingsApplier.SetMinimumLevel(global::NLog.LogManager.Configuration, severity);
            global::NLog.LogManager.ReconfigExistingLoggers();
        }

        private void ScheduleRevert(TimeSpan delay)
        {
            // Timer rejects negative due times other than -1 ms, and -1 ms would mean never
            // firing, so overdue windows fire immediately instead.
            if (delay < TimeSpan.Zero)
            {
                delay = TimeSpan.Zero;
            }
            lock (syncRoot)
            {
                // Checked under the lock so no timer is created or restarted after Dispose has
                // released it.
                if (disposed)
                {
                    return;
                }
                if (revertTimer == null)
                {
                    revertTimer = new Timer(delegate
                    {
                        OnRevertTimerFired();
                    }, null, delay, Timeout.InfiniteTimeSpan);
                }
                else
                {
                    revertTimer.Change(delay, Timeout.InfiniteTimeSpan);
                }
            }
        }

        private void StopRevertTimer()
        {
            lock (syncRoot)
            {
                revertTimer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            }
        }

        private void OnRevertTimerFired()
        {
            TimeSpan timeSpan;
            lock (syncRoot)
            {
                if (!extensiveTraceActive)
                {
                    return;
                }
                // Remaining time is recomputed because Close may have moved the end; with an end
                // at 12:00 and a firing at 11:59:59.9, the timer is set again for 0.1 s.
                timeSpan = extensiveTraceUntilUtc - DateTime.UtcNow;
            }
            if (timeSpan > TimeSpan.Zero)
            {
                ScheduleRevert(timeSpan);
            }
            else
            {
                EndExtensiveTrace(expired: true);
            }
        }

        private static string FormatRemaining(TimeSpan span)
        {
            if (span < TimeSpan.Zero)
            {
                span = TimeSpan.Zero;
            }
            // Seconds are dropped: seven days formats as "7d 0h 0m".
            return $"{span.Days}d {span.Hours}h {span.Minutes}m";
        }

        private void RaiseExpired()
        {
            try
            {
                // Connected is the event raised on expiry; exceptions from its handlers are
                // logged, not propagated.
                this.Connected?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Extensive-trace expiry handler failed.");
            }
        }
        private void BroadcastLogLevelChanged(string severity)
        {
            try
            {
                // A missing holder or proxy skips the UI call, and the separate try blocks keep a
                // UI failure from stopping the Faulted notification.
                callbacksHolder?.GetValue()?.OnLogLevelChanged(severity);
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Failed to broadcast log level change to UI");
            }
            try
            {
                this.Faulted?.Invoke(this, severity);
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Log level change handler failed");
            }
        }

        private void OnCallbacksProxyChanged(object sender, EventArgs e)
        {
            string currentSeverity = this.SessionId;
            // An empty effective level is not broadcast.
            if (!string.IsNullOrEmpty(currentSeverity))
            {
                BroadcastLogLevelChanged(currentSeverity);
            }
        }
    }

}
