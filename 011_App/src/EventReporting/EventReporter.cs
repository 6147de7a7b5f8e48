using NLog;
using DorlaTor.Core;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Storage;
using DorlaTor.Service;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ConfigurationManager = DorlaTor.Core.ConfigurationManager;

#nullable disable
namespace EventReporting
{
    /// <summary>
    /// Base for reporters that queue events, back the queue up to a JSON file and post events one
    /// at a time from a background loop; subclasses supply PostEvent.
    /// </summary>
    public abstract class EventReporter
    {
        protected readonly NLog.Logger Logger;
        protected IStorage<Queue<ReportingEvent>> Storage;
        private bool isRunning;
        protected Queue<ReportingEvent> eventQueue;
        /// <summary>
        /// Static, so one lock is shared by every reporter instance, not one per reporter.
        /// </summary>
        private static readonly object SyncRoot;
        /// <summary>
        /// Signalled while the queue holds at least one event; the sending loop blocks on it
        /// instead of polling.
        /// </summary>
        private ManualResetEventSlim queueNotEmpty;
        /// <summary>
        /// Set on every enqueue or dequeue so the saving loop writes the file only after a change.
        /// </summary>
        private bool isQueueChanged;
        private CancellationTokenSource cancellationTokenSource;
        private Task savingTask;
        private Task sendingTask;
        private string currentSessionId;
        private string previousSessionId;
        private UserProfile userProfile;
        private string deviceId;
        private string environmentName;

        /// <summary>
        /// Throwing NetworkReportingException puts the event back in the queue; any other exception
        /// drops it.
        /// </summary>
        protected abstract string PostEvent(ReportingEvent reportingEvent);

        protected EventReporter(string name)
        {
            this.queueNotEmpty = new ManualResetEventSlim();
            this.cancellationTokenSource = new CancellationTokenSource();
            this.Logger = LogManager.GetLogger(name);
            this.Storage = (IStorage<Queue<ReportingEvent>>)FileStorage<Queue<ReportingEvent>>.ForFile(Path.Combine(DorlaTorProcess.GetAppDataDirectory(), name + "Backup.json"));
            // The session id stored by the last run becomes the previous id, then a fresh one is
            // generated and both are written back to settings.
            this.SetPreviousSessionId(ServiceSettings.Instance.SnowplowCurrentSessionId);
            this.SetCurrentSessionId(Guid.NewGuid().ToString());
            ServiceSettings.Instance.SnowplowPreviousSessionId = this.GetPreviousSessionId();
            ServiceSettings.Instance.SnowplowCurrentSessionId = this.GetCurrentSessionId();
            this.Logger.Info("New SessionId: " + this.GetCurrentSessionId() + ", Previous SessionId: " + this.GetPreviousSessionId());
        }

        public string GetCurrentSessionId() => this.currentSessionId;

        public void SetCurrentSessionId(string value) => this.currentSessionId = value;

        public string GetPreviousSessionId() => this.previousSessionId;

        public void SetPreviousSessionId(string value) => this.previousSessionId = value;

        public UserProfile GetUserProfile() => this.userProfile;

        public void SetUserProfile(UserProfile value) => this.userProfile = value;

        public string GetDeviceId() => this.deviceId;

        public void SetDeviceId(string value) => this.deviceId = value;

        public string GetEnvironmentName() => this.environmentName;

        public void SetEnvironmentName(string value) => this.environmentName = value;

        protected virtual string ResolveEnvironmentName()
        {
            string key = ConfigurationManager.AppSettings["WebApi.Host"];
            // Host ending ".biz" gives "stg", ".in" gives "integration", anything else or a
            // missing setting gives "prod".
            return key?.EndsWith(".biz") == true ? "stg" : (key?.EndsWith(".in") == true ? "integration" : "prod");
        }

        public void StartReporting()
        {
            lock (EventReporter.SyncRoot)
            {
                // A stopped reporter still has a non-null queue, so it can never be started again.
                if (this.isRunning || this.eventQueue != null)
                    throw new InvalidOperationException("Second StartReporting call is not supported");
                this.Logger.Info("EventReporters reporting: starting");
                // Events left in the backup file by an earlier run are sent again after a restart.
                this.eventQueue = this.Storage.Load();
                this.savingTask = Task.Run(new Func<Task>(this.RunSavingLoop));
                this.sendingTask = Task.Run(new Func<Task>(this.RunSendingLoop));
                this.SetEnvironmentName(this.ResolveEnvironmentName());
                this.Logger.Info("EventReporters reporting: running");
                this.isRunning = true;
            }
        }

        public async Task StopReportingAsync()
        {
            lock (EventReporter.SyncRoot)
            {
                if (!this.isRunning)
                {
                    this.Logger.Info("EventReporters reporting: not started");
                    return;
                }
                // Cleared under the lock before cancelling, so EnqueueEvent drops events from this
                // point on.
                this.isRunning = false;
            }
            this.Logger.Info("EventReporters reporting: stopping");
            this.cancellationTokenSource.Cancel();
            await this.sendingTask;
            await this.savingTask;
            // One last save after both loops end, so changes made since the last periodic save
            // reach the file.
            this.SaveQueue();
            this.Logger.Info("EventReporters reporting: stopped");
        }

        public virtual void EnqueueEvent(ReportingEvent reportingEvent)
        {
            lock (EventReporter.SyncRoot)
            {
                // Events arriving before start or after stop are discarded without error.
                if (!this.isRunning)
                    return;
                // Device, session, user and environment are stamped at enqueue time, so later
                // changes to these values do not touch queued events.
                reportingEvent.DeviceId = this.GetDeviceId();
                reportingEvent.SessionId = this.GetCurrentSessionId();
                reportingEvent.PreviousSessionId = this.GetPreviousSessionId();
                UserProfile userProfile = this.GetUserProfile();
                if (userProfile != null)
                {
                    reportingEvent.TenantId = userProfile.TenantId;
                    reportingEvent.UserId = userProfile.UserID;
                }
                reportingEvent.EnvironmentName = this.GetEnvironmentName();
                this.AddToQueue(reportingEvent);
            }
        }

        protected virtual TimeSpan GetSaveDelay()
        {
            return TimeSpan.FromMilliseconds(1000.0);
        }

        protected virtual async Task SavingLoopAsync(CancellationToken token)
        {
            this.Logger.Info("EventReporters: Saving task started");
            try
            {
                while (!token.IsCancellationRequested)
                {
                    this.SaveQueue();
                    // Saves at most once per delay (1 s by default); cancellation ends the wait at
                    // once.
                    await Task.Delay(this.GetSaveDelay(), token);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                this.Logger.Error(ex, "Failure at SavingTask)");
            }
            this.Logger.Info("EventReporters: Saving task stopped");
        }

        protected virtual void SaveQueue()
        {
            Queue<ReportingEvent> reportingEventQueue;
            lock (EventReporter.SyncRoot)
            {
                if (!this.isQueueChanged)
                    return;
                // Copied under the lock so the file write runs outside it without blocking enqueue
                // or send.
                reportingEventQueue = new Queue<ReportingEvent>((IEnumerable<ReportingEvent>)this.eventQueue);
                this.isQueueChanged = false;
            }
            try
            {
                // A failed save is only logged; isQueueChanged is already cleared, so the next
                // save happens only after another queue change.
                this.Storage.Save(reportingEventQueue);
            }
            catch (Exception ex)
            {
                this.Logger.Warn(ex, "EventReporters: Queue save failed");
            }
        }

        protected virtual async Task SendingLoopAsync(CancellationToken token)
        {
            this.Logger.Info("EventReporters: Sending task started");
            try
            {
                await this.ProcessQueueAsync(token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                this.Logger.Error(ex, "Failure at SendingTask)");
            }
            this.Logger.Info("EventReporters: Sending task stopped");
        }

        private async Task ProcessQueueAsync(CancellationToken token)
        {
            int delay = 0;
            while (!token.IsCancellationRequested)
            {
                if (delay > 0)
                {
                    // After a retryable network failure the loop waits 60000 ms (one minute)
                    // before trying again.
                    await Task.Delay(delay, token);
                    delay = 0;
                }
                // Throws OperationCanceledException on stop, which SendingLoopAsync catches.
                this.queueNotEmpty.Wait(token);
                ReportingEvent reportingEvent;
                lock (EventReporter.SyncRoot)
                {
                    reportingEvent = this.TakeFromQueue();
                    if (reportingEvent == null)
                        continue;
                }
                try
                {
                    string response = this.PostEvent(reportingEvent);
                    this.Logger.Info("Server returned: " + response);
                }
                catch (NetworkReportingException ex)
                {
                    this.Logger.Warn((Exception)ex, "Network exception at event " + reportingEvent.EventName + " sending");
                    if (ex.ShouldRetryLater)
                        delay = 60000;
                    lock (EventReporter.SyncRoot)
                    {
                        // Re-added at the tail, so a failing event goes behind newer ones rather
                        // than blocking them.
                        this.AddToQueue(reportingEvent);
                    }
                }
                catch (Exception ex)
                {
                    this.Logger.Warn(ex, "Error posting event " + reportingEvent.EventName + " report");
                }
                // Also called for failed or re-queued events, not only ones the server accepted.
                this.OnEventSent(reportingEvent);
            }
        }

        private void AddToQueue(ReportingEvent reportingEvent)
        {
            // Queue is capped at 5000: when full, the oldest event is dropped to make room.
            if (this.eventQueue.Count == 5000)
                this.eventQueue.Dequeue();
            this.eventQueue.Enqueue(reportingEvent);
            this.isQueueChanged = true;
            this.queueNotEmpty.Set();
        }

        private ReportingEvent TakeFromQueue()
        {
            ReportingEvent reportingEvent;
            if (!this.eventQueue.TryDequeue(out reportingEvent))
            {
                this.Logger.Warn("EventReporters: empty queue");
                return (ReportingEvent)null;
            }
            this.isQueueChanged = true;
            // Reset only once the queue is empty, so the sending loop keeps running while events
            // remain.
            if (!this.eventQueue.Any<ReportingEvent>())
                this.queueNotEmpty.Reset();
            return reportingEvent;
        }

        protected virtual void OnEventSent(ReportingEvent reportingEvent)
        {
        }

        static EventReporter()
        {
            EventReporter.SyncRoot = new object();
        }

        private Task RunSavingLoop()
        {
            return this.SavingLoopAsync(this.cancellationTokenSource.Token);
        }

        private Task RunSendingLoop()
        {
            return this.SendingLoopAsync(this.cancellationTokenSource.Token);
        }
    }
}
