/*
 * Keeps a bounded in-memory queue of reporting events, stamps each one with device, session and
 * user details, and posts them one at a time on a background sending task through the derived
 * class's PostEvent. A second background task writes a snapshot of the queue to a JSON backup file
 * whenever it has changed, and the queue is reloaded from that file on start so events survive
 * restarts. All queue access is serialized by one lock, and two wait handles coordinate the
 * sender: one tracks whether events are pending and one lets a throttled sender be woken early.
 * StartReporting must run once before events are accepted, and StopReportingAsync cancels both
 * tasks and flushes the queue a last time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using EventLogRecovery;
using Networking;
using Newtonsoft.Json;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Storage;
using DorlaTor.Service;
using ConfigurationManager = DorlaTor.Core.ConfigurationManager;

namespace EventReporting
{
    public abstract class EventReporterBase : IEventReporter, IDisposable
    {
        protected readonly Logger ReporterLogger;
        protected IStorage<Queue<ReportingEvent>> QueueStorage;

        private readonly string _backupFile;

        private bool _isStarted = false;
        protected Queue<ReportingEvent> PendingEvents;
        /// <summary>
        /// Static, so this one lock is shared by every reporter instance of every derived type, not
        /// just this object.
        /// </summary>
        protected static readonly object SyncRoot = new object();
        /// <summary>
        /// Set whenever the queue holds events and reset by Dequeue when it empties, so the sender
        /// blocks only while there is nothing to post.
        /// </summary>
        private ManualResetEventSlim _newEventFlag = new ManualResetEventSlim();
        /// <summary>
        /// Lets the sender sleep while CanSend refuses and be woken early by WakeSender.
        /// </summary>
        private readonly ManualResetEventSlim _sendGateFlag = new ManualResetEventSlim(false);
        private volatile bool _isDisposed;
        /// <summary>
        /// Marks that the queue changed since the last snapshot; the saving task writes the file
        /// only when this is set.
        /// </summary>
        private bool _isDirty;
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        private Task _taskSaving;
        private Task _taskSending;

        /// <summary>
        /// Called on the sending task with no lock held; its return value is only logged. A thrown
        /// NetworkException puts the event back in the queue, while any other exception drops it.
        /// </summary>
        protected abstract string PostEvent(ReportingEvent reportingEvent);

        protected EventReporterBase(string name)
        {
            this.ReporterLogger = LogManager.GetLogger(name);
            this._backupFile = Path.Combine(DorlaTorProcess.GetAppDataDirectory(), name + "Backup.json");
            // A backup under the old fixed name is moved to the per-reporter name, but only when
            // the new file does not exist yet, so existing data is never overwritten.
            string legacyBackupFile = Path.Combine(DorlaTorProcess.GetAppDataDirectory(), "yarkonBackup.json");
            if (File.Exists(legacyBackupFile) && !File.Exists(this._backupFile))
            {
                try
                {
                    File.Move(legacyBackupFile, this._backupFile);
                }
                catch (Exception e)
                {
                    this.ReporterLogger.Warn(e, $"Failed to migrate legacy backup '{legacyBackupFile}' -> '{this._backupFile}'");
                }
            }

            FileStorage<Queue<ReportingEvent>> storage = FileStorage<Queue<ReportingEvent>>.ForFile(this._backupFile);
            // Date strings in the persisted events are kept as plain strings instead of being
            // converted to DateTime on load.
            storage.DeserializeSettings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
            this.QueueStorage = storage;

            // Rotates sessions: the session stored by the last run becomes the previous session, a
            // new GUID becomes the current one, and both are written back for the next run.
            this.SetPreviousSessionId(ServiceSettings.Instance.SnowplowCurrentSessionId);
            this.SetSessionId(Guid.NewGuid().ToString());
            ServiceSettings.Instance.SnowplowPreviousSessionId = this.GetPreviousSessionId();
            ServiceSettings.Instance.SnowplowCurrentSessionId = this.GetSessionId();
            this.ReporterLogger.Info("New SessionId: " + this.GetSessionId() + ", Previous SessionId: " + this.GetPreviousSessionId());
        }

        private string _sessionId;
        public string GetSessionId()
        {
            return _sessionId;
        }

        public void SetSessionId(string value)
        {
            _sessionId = value;
        }

        private string _previousSessionId;
        public string GetPreviousSessionId()
        {
            return _previousSessionId;
        }

        public void SetPreviousSessionId(string value)
        {
            _previousSessionId = value;
        }

        public UserProfile GetUserProfile()
        {
            return this._currentSignedInProfile;
        }

        /// <summary>
        /// A null profile clears only the current profile; the fallback keeps the last signed-in
        /// user, so later events are still attributed to them.
        /// </summary>
        public void SetUserProfile(UserProfile value)
        {
            this._currentSignedInProfile = value;
            if (value != null)
            {
                this.SetFallbackUserProfile(value);
                this.EnrichExistingEventsWithProfile(value);
            }
        }

        private UserProfile _lastSignedInProfile;
        public UserProfile GetFallbackUserProfile()
        {
            return this._lastSignedInProfile;
        }

        private void SetFallbackUserProfile(UserProfile value)
        {
            this._lastSignedInProfile = value;
        }

        private UserProfile _currentSignedInProfile;

        /// <summary>
        /// Only events with no tenant yet are filled in; events that already carry a tenant keep
        /// it. Before StartReporting the queue is null, so nothing is done.
        /// </summary>
        private void EnrichExistingEventsWithProfile(UserProfile profile)
        {
            lock (SyncRoot)
            {
                if (this.PendingEvents == null)
                {
                    return;
                }

                foreach (ReportingEvent entry in this.PendingEvents)
                {
                    if (string.IsNullOrEmpty(entry.TenantId))
                    {
                        entry.TenantId = profile.TenantId;
                        entry.UserId = profile.UserID;
                    }
                }
            }
        }

        public string DeviceId { get; set; }

        private string _environmentName;
        public string GetEnvironmentName()
        {
            return _environmentName;
        }

        public void SetEnvironmentName(string value)
        {
            _environmentName = value;
        }

        /// <summary>
        /// Override in derived class to specify environment name.
        /// </summary>
        protected virtual string DetectEnvironmentName()
        {
            string apiHost = ConfigurationManager.AppSettings["WebApi.Host"];
            // Only a warning; ResolveBiEnvironment makes the actual choice of "prod" for a
            // non-https URL.
            if (!string.IsNullOrEmpty(apiHost) && Uri.TryCreate(apiHost, UriKind.Absolute, out Uri uri) && !string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase))
                ReporterLogger.Warn($"WebApi.Host has unexpected scheme '{uri.Scheme}', expected https; defaulting BI env to 'prod'");
            string env = ResolveBiEnvironment(apiHost);
            ReporterLogger.Info($"Detected BI event environment '{env}'");
            return env;
        }

        /// <summary>
        /// Maps WebApi.Host (a host name or a full URL) to the BI env label.
        /// Returns "prod" when the host is unset, non-https or has no known label.
        /// </summary>
        internal static string ResolveBiEnvironment(string webApiHost)
        {
            if (string.IsNullOrEmpty(webApiHost)) return "prod";

            string host = webApiHost;
            if (Uri.TryCreate(webApiHost, UriKind.Absolute, out Uri uri))
            {
                if (!string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase)) return "prod";
                host = uri.Host;
            }

            return ConfigurationManager.GetBiEnvironmentLabel(host) ?? "prod";
        }

        public void StartReporting()
        {
            lock (SyncRoot)
            {
                // A non-null queue also counts as started, so calling this again after
                // StopReportingAsync still throws.
                if (this._isStarted || this.PendingEvents != null)
                {
                    throw new InvalidOperationException($"Second {nameof(StartReporting)} call is not supported");
                }

                this.ReporterLogger.Info("EventReporters reporting: starting");
                //init
                this.PendingEvents = this.LoadQueueFromBackup();

                //wake the sender for events restored from backup
                if (this.PendingEvents.Count > 0)
                {
                    // Restored events did not go through Enqueue, so the pending-events flag has
                    // to be set here or the sender would wait for a new event first.
                    this._newEventFlag.Set();
                }

                //start
                this._taskSaving = Task.Run(() => this.SavingTask(this._cancellationTokenSource.Token));
                this._taskSending = Task.Run(() => this.SendingTask(this._cancellationTokenSource.Token));
                // The sender may already be running, but it needs this lock to dequeue, so no
                // event is posted before the environment name is set.
                this.SetEnvironmentName(DetectEnvironmentName());
                this.ReporterLogger.Info("EventReporters reporting: running");
                this._isStarted = true;
            }
        }

        public async Task StopReportingAsync()
        {
            bool neededStoppingProcess;
            lock (SyncRoot)
            {
                neededStoppingProcess = _isStarted;
                if (neededStoppingProcess == false)
                {
                    this.ReporterLogger.Info("EventReporters reporting: not started");
                    return;
                }

                // Cleared under the lock so ReportEvent drops any event that arrives from here on.
                this._isStarted = false;
            }

            this.ReporterLogger.Info("EventReporters reporting: stopping");
            // Cancellation ends the sender's waits and the saver's delay; a post already in
            // progress is not interrupted.
            this._cancellationTokenSource.Cancel();
            await this._taskSending;
            await this._taskSaving;
            // A final save catches changes made after the saving task's last tick, such as events
            // requeued during the last send.
            this.SaveQueueIfNeeded();
            this.ReporterLogger.Info("EventReporters reporting: stopped");
        }

        public virtual void ReportEvent(ReportingEvent reportingEvent)
        {
            lock (SyncRoot)
            {
                if (this._isStarted == false)
                {
                    //skip reporting process is around stop
                    return;
                }

                // Fields are overwritten on every event, including any tenant the caller set,
                // whenever a current or fallback profile exists.
                reportingEvent.DeviceId = this.DeviceId;
                reportingEvent.SessionId = this.GetSessionId();
                reportingEvent.PreviousSessionId = this.GetPreviousSessionId();
                var profile = this.GetUserProfile() ?? this.GetFallbackUserProfile();
                if (profile != null)
                {
                    reportingEvent.TenantId = profile.TenantId;
                    reportingEvent.UserId = profile.UserID;
                }

                this.Enqueue(reportingEvent);
            }
        }

        /// <summary>
        /// Minimum gap between two backup writes; many events inside one interval cause a single
        /// save.
        /// </summary>
        protected virtual TimeSpan GetSaveThrottleInterval()
        {
            return TimeSpan.FromMilliseconds(1000);
        }

        protected virtual async Task SavingTask(CancellationToken token)
        {
            ReporterLogger.Info("EventReporters: Saving task started");
            try
            {
                while (token.IsCancellationRequested == false)
                {
                    SaveQueueIfNeeded();
                    await Task.Delay(this.GetSaveThrottleInterval(), token);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                ReporterLogger.Error(e, $"Failure at {nameof(SavingTask)})");
            }

            ReporterLogger.Info("EventReporters: Saving task stopped");
        }

        protected virtual void SaveQueueIfNeeded()
        {
            Queue<ReportingEvent> temporaryQueue;
            lock (SyncRoot)
            {
                if (this._isDirty == false)
                {
                    return;
                }

                // The copy is taken under the lock and the file is written outside it, so slow
                // disk I/O does not block ReportEvent or the sender.
                temporaryQueue = new Queue<ReportingEvent>(this.PendingEvents);
                this._isDirty = false;
            }

            try
            {
                this.QueueStorage.Save(temporaryQueue);
            }
            catch (Exception e)
            {
                this.ReporterLogger.Warn(e, "EventReporters: Queue save failed");
            }
        }

        protected virtual async Task SendingTask(CancellationToken token)
        {
            ReporterLogger.Info("EventReporters: Sending task started");
            try
            {
                await SendLoop(token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                ReporterLogger.Error(e, $"Failure at {nameof(SendingTask)})");
            }

            ReporterLogger.Info("EventReporters: Sending task stopped");
        }

        private async Task SendLoop(CancellationToken token)
        {
            // Back-off delay chosen after a failed post and applied once at the top of the next
            // iteration.
            int waitMs = 0;
            while (token.IsCancellationRequested == false)
            {
                if (waitMs > 0)
                {
                    await Task.Delay(waitMs, token);
                    waitMs = 0;
                }

                //wait new event report
                _newEventFlag.Wait(token);
                //reset
                _sendGateFlag.Reset();

                // The send gate was reset just before this check, so a WakeSender call made after
                // it still ends the wait below instead of being lost.
                if (CanSend(out int sendWaitMilliseconds) == false)
                {
                    // Waits at least 100 ms, so a CanSend that returns zero does not make the loop
                    // spin; the loop then checks CanSend again.
                    _sendGateFlag.Wait(Math.Max(sendWaitMilliseconds, 100), token);
                }
                else
                {
                    ReportingEvent eventReport;
                    lock (SyncRoot)
                    {
                        // The queue can be empty here even though the pending flag was set, for
                        // example after a restored backup had no usable events; the loop then
                        // waits again.
                        eventReport = this.Dequeue();
                        if (eventReport == null)
                        {
                            continue;
                        }
                    }

                    try
                    {
                        var serverReturns = PostEvent(eventReport);
                        ReporterLogger.Info($"Server returned: {serverReturns}");
                    }
                    catch (NetworkException ne)
                    {
                        ReporterLogger.Warn(ne, $"Network exception at event {eventReport.EventName} sending");
                        // Rate limiting waits 60 s and a temporary failure 1 s before the next
                        // send; any other network failure retries immediately.
                        if (ne.IsRateLimited())
                        {
                            waitMs = 60000;
                        }
                        else if (ne.IsTemporary())
                        {
                            waitMs = 1000;
                        }

                        lock (SyncRoot)
                        {
                            // The event goes to the tail, behind newer events, and may evict the
                            // oldest event if the queue is full.
                            this.Enqueue(eventReport);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Non-network failures drop the event for good.
                        ReporterLogger.Warn(ex, $"Error posting event {eventReport.EventName} report");
                    }

                    // Runs after every attempt, including ones whose event was requeued.
                    this.OnEventProcessed(eventReport);
                }
            }
        }

        /// <summary>
        /// For derived classes to end an early CanSend wait; after Dispose it does nothing.
        /// </summary>
        protected void WakeSender()
        {
            if (this._isDisposed)
                return;

            try
            {
                this._sendGateFlag.Set();
            }
            catch (ObjectDisposedException)
            {
                // Dispose race: the reporter may be disposed right after the check above.
                // Treat like a normal return — there is no flag left to wake.
            }
        }

        /// <summary>
        /// Derived classes can throttle sending by returning false with a suggested wait in
        /// milliseconds.
        /// </summary>
        protected virtual bool CanSend(out int sendWaitMilliseconds)
        {
            //most events can be sent
            sendWaitMilliseconds = 0;
            return true;
        }

        private Queue<ReportingEvent> LoadQueueFromBackup()
        {
            try
            {
                return QueueStorage.Load();
            }
            catch (JsonException e)
            {
                ReporterLogger.Error(e, $"EventReporters: failed to parse persisted queue from {this._backupFile}; attempting corruption recovery");
                Queue<ReportingEvent> recovered = EventLogReader.ReadRecoverableEvents(this._backupFile, ReporterLogger);
                try { File.Delete(this._backupFile); }
                catch (Exception deleteEx) { ReporterLogger.Warn(deleteEx, $"EventReporters: failed to delete corrupt file {this._backupFile}; next save tick will overwrite, retry on next startup"); }
                // Marked dirty so the next save tick writes the recovered events back to a fresh
                // file.
                this._isDirty = true;
                ReporterLogger.Warn($"EventReporters: recovered {recovered.Count} events from corrupt backup");
                return recovered;
            }
            catch (Exception e)
            {
                // The queue stays clean here, so the unreadable file is not replaced until an
                // event is queued or removed.
                ReporterLogger.Error(e, $"EventReporters: failed to load persisted queue from {this._backupFile}; starting empty, file left intact for retry on next startup");
                return new Queue<ReportingEvent>();
            }
        }

        private void Enqueue(ReportingEvent reportingEvent)
        {
            const int MaxEventQueueCapacity = 5000;
            // With 5000 events pending, one more removes the oldest first, so the count stays at
            // 5000.
            if (PendingEvents.Count == MaxEventQueueCapacity)
            {
                var evicted = PendingEvents.Dequeue();
                this.ReporterLogger.Warn($"EventReporters: queue full at {MaxEventQueueCapacity}, evicted oldest event {evicted?.EventName}");
            }

            PendingEvents.Enqueue(reportingEvent);
            _isDirty = true;
            // Wakes the sender; callers hold SyncRoot, so this cannot interleave with Dequeue
            // resetting the flag.
            this._newEventFlag.Set();
        }

        private ReportingEvent Dequeue()
        {
            //get
            if (this.PendingEvents.TryDequeue(out ReportingEvent eventReport) == false)
            {
                this.ReporterLogger.Warn("EventReporters: empty queue");
                return null;
            }

            // Removing an event also changes what must be persisted.
            _isDirty = true;
            //remove event signal if nothing exists
            if (!this.PendingEvents.Any())
            {
                // Reset under the same lock as Enqueue's Set, so an event added at the same moment
                // cannot be left without a signal.
                this._newEventFlag.Reset();
            }

            return eventReport;
        }

        protected virtual void OnEventProcessed(ReportingEvent eventReport) { }

        /// <summary>
        /// Releases only the wait handles and the token source; it does not stop the background
        /// tasks, which StopReportingAsync does.
        /// </summary>
        public virtual void Dispose()
        {
            if (this._isDisposed)
                return;

            // Volatile write publishes the flag to all threads before disposing primitives below.
            // Anything reading us afterwards sees TRUE and returns before touching disposed objects
            this._isDisposed = true;
            try
            {
                this._sendGateFlag.Dispose();
                this._newEventFlag.Dispose();
                this._cancellationTokenSource.Dispose();
            }
            catch (Exception ex)
            {
                ReporterLogger.Warn(ex, "EventReporters: error disposing reporter primitives");
            }
        }
    }
}
