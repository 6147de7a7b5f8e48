/*
 * Runs a device posture check and reports pass or fail. RunSecurityCheck must be called first: it
 * stores the session, fetches a check bundle from the web API and starts a thread-pool run, plus a
 * recurring timer when the bundle asks for interval runs. Each run sends the bundle as JSON to the
 * osquery service, uploads the result and sets the status to Passed or Failed. While an "adDomain"
 * bundle keeps failing, a run retries up to three times. The checkDone event lets WaitForCheck
 * block until a run ends, and checkCompleted handlers receive the outcome.
 */
using NLog;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.Osquery;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.WebApiInterface;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Identity;
using System.Timers;
using Newtonsoft.Json;

namespace DpcSecurity
{
    public class DpcSecurityChecker
    {
        // Fields
        private static readonly Logger logger;
        /// <summary>
        /// Read by GetStatusMessage, and by each timer tick to decide between running again and
        /// stopping the timer.
        /// </summary>
        private SecurityCheckStatus securityStatus;
        private readonly IOsquerySvc osquerySvc;
        private readonly ConnectionSettingsService connectionSettings;
        private System.Timers.Timer retryTimer;
        /// <summary>
        /// Null means the web API returned no bundle, and checks then end as NotStarted.
        /// </summary>
        protected DpcData DpcData;
        private Session session;
        private EventHandler<bool> checkCompleted;
        private DpcResult dpcResult;
        /// <summary>
        /// Created signalled, reset while a check runs and set when it ends, so WaitForCheck
        /// returns at once when nothing is running.
        /// </summary>
        private readonly ManualResetEventSlim checkDone;

        // Methods
        public SecurityCheckStatus GetSecurityStatus()
        {
            return this.securityStatus;
        }

        public void SetSecurityStatus(SecurityCheckStatus status)
        {
            this.securityStatus = status;
        }

        public void AddCheckCompleted(EventHandler<bool> handler)
        {
            // Lock-free add: the combined list is published only if the field still holds the
            // snapshot. If another thread changed it, the loop retries with the newer value.
            EventHandler<bool> current = this.checkCompleted;
            EventHandler<bool> previous;
            do
            {
                previous = current;
                EventHandler<bool> combined = (EventHandler<bool>) Delegate.Combine(previous, handler);
                current = Interlocked.CompareExchange<EventHandler<bool>>(ref this.checkCompleted, combined, previous);
            }
            while (current != previous);
        }

        public void RemoveCheckCompleted(EventHandler<bool> handler)
        {
            // Same compare-and-swap loop as AddCheckCompleted. Removing a handler that is not in
            // the list leaves it unchanged.
            EventHandler<bool> current = this.checkCompleted;
            EventHandler<bool> previous;
            do
            {
                previous = current;
                EventHandler<bool> remaining = (EventHandler<bool>) Delegate.Remove(previous, handler);
                current = Interlocked.CompareExchange<EventHandler<bool>>(ref this.checkCompleted, remaining, previous);
            }
            while (current != previous);
        }

        public DpcResult GetDpcResult()
        {
            return this.dpcResult;
        }

        public void SetDpcResult(DpcResult result)
        {
            this.dpcResult = result;
        }

        private ManualResetEventSlim GetCheckDone()
        {
            return this.checkDone;
        }

        public DpcSecurityChecker(ConnectionSettingsService settings, IOsquerySvc osquery)
        {
            this.checkDone = new ManualResetEventSlim(true);
            this.osquerySvc = osquery;
            this.connectionSettings = settings;
        }

        public void RunSecurityCheck(Session newSession)
        {
            // Reset first so waiters block for this run. Each early exit below sets the event
            // again.
            this.GetCheckDone().Reset();
            this.session = newSession;
            // Clears any earlier timer, because StartRetryTimer returns without effect while one
            // exists and would otherwise keep the old interval.
            this.StopRetryTimer();
            try
            {
                this.DpcData = this.FetchDpcBundle();
            }
            catch (Exception e)
            {
                logger.Error(e, "Error reading dpc checks");
                // If the fetch throws, the status is Failed and waiters are released. No timer or
                // check task is started.
                this.SetSecurityStatus(SecurityCheckStatus.Failed);
                this.GetCheckDone().Set();
                return;
            }
            if (this.DpcData == null)
            {
                this.SetSecurityStatus(SecurityCheckStatus.NotStarted);
                this.GetCheckDone().Set();
            }
            else
            {
                this.SetSecurityStatus(SecurityCheckStatus.Loading);
                // Only IntervalSeconds bundles get the recurring timer; any other run type runs
                // just the single initial check.
                if (this.DpcData.RunAt.Type == DpcRunAtType.IntervalSeconds)
                {
                    this.StartRetryTimer(this.DpcData.RunAt.Interval);
                }
                // The continuation runs only if the task faults. Reading t.Exception marks that
                // exception as observed, and the bool it yields is not used.
                Task.Run(new Action(this.RunInitialCheck)).ContinueWith<bool>(
                    (Task t) => t.Exception != null,
                    TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        private void StartRetryTimer(int intervalSeconds)
        {
            // A running timer is left as it is, with its original interval.
            if (this.retryTimer != null)
            {
                return;
            }
            this.retryTimer = new System.Timers.Timer();
            this.retryTimer.Elapsed += new ElapsedEventHandler(this.OnTimerElapsed);
            this.retryTimer.AutoReset = true;
            // Recurring timer: AutoReset is true, so it fires every interval until stopped. An
            // interval of 30 gives 30000 ms.
            this.retryTimer.Interval = (double)(intervalSeconds * 1000);
            // The Timer.Interval setter throws for zero or negative values, so such an interval
            // makes RunSecurityCheck throw before the check task starts.
            this.retryTimer.Start();
        }

        public void StopRetryTimer()
        {
            if (this.retryTimer == null)
            {
                return;
            }
            this.retryTimer.Stop();
            // Nulling the field lets the next StartRetryTimer create a fresh timer.
            this.retryTimer = null;
        }

        public void WaitForCheck(CancellationToken cancellationToken = default(CancellationToken))
        {
            // Throws OperationCanceledException if the token is cancelled before the event is set.
            this.GetCheckDone().Wait(cancellationToken);
        }

        /// <summary>
        /// Shared by the initial run and each timer tick. For example, if adDomain fails twice and
        /// then passes, it runs three times with 10 s pauses between them. If all three fail,
        /// attempt reaches 4 after one more pause and the loop ends. Handlers get the negation of
        /// the last run's failed flag.
        /// </summary>
        private async void RunDomainCheckWithRetry(object sender, ElapsedEventArgs e)
        {
            int attempt = 1;
            bool failed = true;
            // After a run ends Failed, the next tick stops the timer instead of checking again.
            if (this.GetSecurityStatus() != SecurityCheckStatus.Failed)
            {
                // Starts true so the loop body runs at least once. RunBundleCheck clears it and
                // sets it again only in the adDomain case.
                RetryFlag flagss = new RetryFlag();
                flagss.SetDomainFailed(true);
                this.GetCheckDone().Reset();
                while (flagss.GetDomainFailed() && attempt <= 3)
                {
                    failed = await this.RunBundleCheck(flagss);
                    if (flagss.GetDomainFailed())
                    {
                        logger.Debug($"Retry {attempt} of {3} was failed in Active Directory domain test!");
                        attempt++;
                        await Task.Delay(10000);
                    }
                }
                this.GetCheckDone().Set();
                checkCompleted?.Invoke(null, !failed);
            }
            else
            {
                // No handlers are invoked and checkDone is not touched on this path.
                this.StopRetryTimer();
            }
        }

        private async Task<bool> RunBundleCheck(RetryFlag _flagss)
        {
            this.SetSecurityStatus(SecurityCheckStatus.Loading);
            // Cleared first so only this run's outcome decides whether the caller retries.
            _flagss.SetDomainFailed(false);
            bool failed = false;
            if (DpcData == null)
            {
                this.SetSecurityStatus(SecurityCheckStatus.NotStarted);
                // Returns false, so the caller passes true to checkCompleted handlers even though
                // the status is NotStarted.
                return failed;
            }
            DpcResult dpcResult = await this.ProcessDpcBundle();
            this.SetDpcResult(dpcResult);
            try
            {
                this.UploadDpcResults();
            }
            catch (Exception e)
            {
                // An upload error is only logged; the status below is still taken from the local
                // result.
                logger.Error(e, "Error sending DPC results");
            }
            // A null result counts as a failure.
            failed = GetDpcResult() == null || !GetDpcResult().TotalResult;
            this.SetSecurityStatus(failed ? SecurityCheckStatus.Failed : SecurityCheckStatus.Passed);
            logger.Debug($"Finished processing dpc bundle, failed={failed}");
            if (failed)
            {
                logger.Debug("DPC failed bundles:");
                if (GetDpcResult() == null)
                {
                    // With no result there are no query details to log.
                    return failed;
                }
                foreach (DpcResultQuery query in GetDpcResult().Data.Bundles.SelectMany(bundle => bundle.Queries))
                {
                    logger.Debug($"Query Id: {query.Id} ({query.Result}) [{string.Join(",", query.Payload.Failed)}]");
                }
                foreach (DpcResultBundle bundle in GetDpcResult().Data.Bundles)
                {
                    // The flag is set when a failed result contains any bundle typed "adDomain";
                    // that bundle's own outcome is not examined.
                    if (bundle.Type == "adDomain")
                    {
                        _flagss.SetDomainFailed(true);
                    }
                }
            }
            else
            {
                logger.Debug("DPC passed all bundles");
            }
            return failed;
        }

        protected virtual void UploadDpcResults()
        {
            // Tenant and device ids come from the connection settings. The session is the one
            // stored by RunSecurityCheck.
            WebApi.NewSmbWebApiClient().UploadDpcCheckResults(session, connectionSettings.nY8SSWjIJWE().TenantId, connectionSettings.nY8SSWjIJWE().DeviceId, GetDpcResult());
        }

        public virtual Task<DpcResult> ProcessDpcBundle()
        {
            logger.Debug("Processing dpc bundle...");
            // Virtual, so a subclass can replace the osquery call, as with FetchDpcBundle and
            // UploadDpcResults.
            return osquerySvc.ProcessDpcBundle(JsonConvert.SerializeObject(DpcData));
        }

        public void MarkDpcCheckPerformed()
        {
            osquerySvc.SetDpcCheckPerformedForUser(true);
        }

        public void ResetCheck()
        {
            // Reset then Set leaves the event signalled, so waiters are released, and handlers are
            // told the check did not pass.
            this.SetSecurityStatus(SecurityCheckStatus.NotStarted);
            this.GetCheckDone().Reset();
            this.GetCheckDone().Set();
            checkCompleted?.Invoke(null, false);
        }

        public string GetStatusMessage()
        {
            string message;
            switch (GetSecurityStatus())
            {
                case SecurityCheckStatus.NotStarted:
                    // For NotStarted, a failure description from the last result wins. Otherwise a
                    // fixed message is returned.
                    message = GetDpcResult()?.TotalFailedDescription();
                    if (!string.IsNullOrEmpty(message))
                    {
                        return message;
                    }
                    return "Security check could not be started";
                case SecurityCheckStatus.Failed:
                    return GetDpcResult().TotalFailedDescription();
                default:
                    // The string is not interpolated, so a Loading status yields "Security check
                    // $Loading".
                    return "Security check $" + GetSecurityStatus().ToString();
            }
        }

        protected virtual DpcData FetchDpcBundle()
        {
            string deviceId = connectionSettings.nY8SSWjIJWE().DeviceId;
            string tenantId = connectionSettings.nY8SSWjIJWE().TenantId;
            // Only the response's Data is returned. When it is null, RunSecurityCheck ends with
            // NotStarted.
            return WebApi.NewSmbWebApiClient().GetDpcBundle(session, tenantId, deviceId).Data;
        }

        static DpcSecurityChecker()
        {
            // Logger named after this class, shared by all instances.
            logger = LogManager.GetCurrentClassLogger();
        }

        private void RunInitialCheck()
        {
            // Passes null for sender and args; the retry logic does not use them.
            RunDomainCheckWithRetry(null, null);
        }

        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Catches only what the async void call throws before its first await. Later
            // exceptions are not raised here.
            try
            {
                RunDomainCheckWithRetry(sender, e);
            }
            catch
            {
            }
        }

        // Nested Types
        private class RetryFlag
        {
            // Fields
            private bool domainFailed;

            // Methods
            public bool GetDomainFailed()
            {
                // The flag is a class instance because an async method such as RunBundleCheck
                // cannot take a ref parameter, so both methods share it by reference.
                return this.domainFailed;
            }

            public void SetDomainFailed(bool value)
            {
                this.domainFailed = value;
            }
        }
    }
}
