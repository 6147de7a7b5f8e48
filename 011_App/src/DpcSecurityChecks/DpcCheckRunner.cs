/*
 * Fetches a DPC bundle for the current session from the web API, hands it as JSON to a local
 * IOsquerySvc service over GrpcClient for evaluation, uploads the result and records a
 * SecurityCheckStatus. StartTask must run first: it stores the session, drops any old timer, loads
 * DpcData and runs the first check on a background task. For periodic bundles it also arms a
 * one-shot timer that re-arms itself after each check. While a check is in progress,
 * securityCheckResetEvent is unset, so Wait blocks callers until the check ends. Then
 * OnSecurityCheck subscribers get true unless the check failed.
 */
using System;
using System.Linq;
using System.Timers;
using NLog;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Osquery;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.WebApiInterface;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Threading;
using Timer = System.Timers.Timer;

namespace DpcSecurityChecks
{
    public class DpcCheckRunner
    {
        #region Static Attributes

        static readonly Logger Logger;

        #endregion
        #region Attributes

        /// <summary>
        /// Status of last performed security checks
        /// </summary>
        SecurityCheckStatus _lastSecurityCheckStatus;

        readonly IDeviceIdentityProvider _identityProvider;
        Timer _securityCheckIntervalTimer;

        protected DpcData DpcData;

        private Session _session;
        private EventHandler<bool> _onSecurityCheck;
        private DpcResult _mDpcResult;
        /// <summary>
        /// Starts signaled, so Wait returns at once if no check has been started.
        /// </summary>
        private readonly ManualResetEventSlim securityCheckResetEvent = new ManualResetEventSlim(true);

        #endregion

        #region CTOR

        static DpcCheckRunner()
        {
            Logger = LogManager.GetCurrentClassLogger();
        }

        public DpcCheckRunner(IDeviceIdentityProvider identityProvider)
        {
            _identityProvider = identityProvider;
        }

        #endregion

        #region Public Methods

        public void StartTask(Session session)
        {
            // Unset before loading, so Wait blocks until one of the return paths below or the
            // first check sets it again.
            securityCheckResetEvent.Reset();

            _session = session;
            // Clears any timer from an earlier session before SetTimer, which would otherwise keep
            // the old timer because of its early return.
            StopSecurityCheckTask();
            try
            {
                DpcData = GetDpcStatus();
            }
            catch (Exception e)
            {
                Logger.Error(e, "Error reading dpc checks");
                LastSecurityCheckStatus = SecurityCheckStatus.TotalFail;
                securityCheckResetEvent.Set();
                return;
            }

            if (DpcData == null)
            {
                LastSecurityCheckStatus = SecurityCheckStatus.NotSelected;
                securityCheckResetEvent.Set();
                return;
            }

            // Only Periodically bundles get a timer; any other run type is checked once, by the
            // Task.Run below.
            if (DpcData.RunAt.Type == DpcRunAtType.Periodically)
                SetTimer(DpcData.RunAt.Interval);


            // The continuation runs only when the first check faults, and reading t.Exception
            // marks that exception as observed.
            Task.Run(() => OnSecurityCheckTimer(null, null)).ContinueWith(
                t => t.Exception != null,
                TaskContinuationOptions.OnlyOnFaulted);
        }

        private void SetTimer(int interval)
        {
            // Already set.
            if (_securityCheckIntervalTimer != null)
            {
                return;
            }

            // Setup periodic timer.
            _securityCheckIntervalTimer = new Timer();
            _securityCheckIntervalTimer.Elapsed += OnSecurityCheckTimerElapsed;
            // One-shot, so a tick never starts while a check is still running. The elapsed handler
            // restarts it, which makes the interval the gap between the end of one check and the
            // start of the next.
            _securityCheckIntervalTimer.AutoReset = false;
            // Interval arrives in seconds; for example, 300 becomes 300000 ms.
            _securityCheckIntervalTimer.Interval = interval * 1000; // ms
            _securityCheckIntervalTimer.Start();
        }

        public void StopSecurityCheckTask()
        {
            if (_securityCheckIntervalTimer == null)
                return;

            _securityCheckIntervalTimer.Stop();
            _securityCheckIntervalTimer = null;
        }

        public void Wait(CancellationToken stoppingToken = new CancellationToken())
        {
            securityCheckResetEvent.Wait(stoppingToken);
        }

        void OnSecurityCheckTimerElapsed(object sender, ElapsedEventArgs args)
        {
            try
            {
                // Exceptions, including the one rethrown after a failed bundle evaluation, are
                // discarded here so the re-arm below still runs.
                OnSecurityCheckTimer(sender, args);
            }
            catch
            {
            }

            // Re-arm the one-shot timer unless it was stopped or replaced meanwhile.
            var timer = _securityCheckIntervalTimer;
            if (timer != null && ReferenceEquals(timer, sender))
                timer.Start();
        }

        void OnSecurityCheckTimer(object sender, ElapsedEventArgs args)
        {
            // A TotalFail from an earlier check ends the periodic cycle: the timer is dropped and
            // no new check runs or notifies.
            if (LastSecurityCheckStatus == SecurityCheckStatus.TotalFail)
            {
                StopSecurityCheckTask();
                return;
            }

            securityCheckResetEvent.Reset();
            LastSecurityCheckStatus = SecurityCheckStatus.InProgress;

            bool failed = false;
            if (DpcData != null)
            {
                try
                {
                    DpcResult = ProcessDpcBundle();
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Error processing dpc bundle");
                    LastSecurityCheckStatus = SecurityCheckStatus.TotalFail;
                    securityCheckResetEvent.Set();
                    // Rethrown after the event is set, so waiters are released before the caller
                    // sees the error.
                    throw;
                }

                try
                {
                    // An upload failure is only logged, so the status below still reflects the
                    // local evaluation.
                    SendDpcResults();
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Error sending DPC results");
                }

                // A missing result counts as a failure, just like a result whose TotalResult is
                // false.
                failed = DpcResult == null || !DpcResult.TotalResult;

                LastSecurityCheckStatus = failed ? SecurityCheckStatus.TotalFail : SecurityCheckStatus.Ok;

                Logger.Debug($"Finished processing dpc bundle, failed={failed}");
                if (failed && DpcResult != null)
                {
                    Logger.Debug("DPC failed bundles:");
                    foreach (var query in DpcResult.Data.Bundles.SelectMany(x => x.Queries))
                    {
                        Logger.Debug($"Query Id: {query.Id} ({query.Result}) [{string.Join(",", query.Payload.Failed)}]");
                    }
                }
            }
            else
            {
                LastSecurityCheckStatus = SecurityCheckStatus.NotSelected;
            }

            securityCheckResetEvent.Set();
            // When DpcData is null, failed stays false, so subscribers receive true together with
            // NotSelected.
            _onSecurityCheck?.Invoke(null, !failed);
        }

        protected virtual void SendDpcResults()
        {
            // The identity is read twice, once for the tenant and once for the device.
            WebApi.NewSmbWebApiClient().UploadDpcCheckResults(_session, _identityProvider.GetIdentity().TenantId, _identityProvider.GetIdentity().DeviceId, DpcResult);
        }

        public virtual DpcResult ProcessDpcBundle()
        {
            Logger.Debug("Processing dpc bundle...");
            return GrpcClient.Invoke<IOsquerySvc, DpcResult>(svc => svc.ProcessDpcBundle(JsonConvert.SerializeObject(DpcData)));
        }

        public void DisableDpcCheckForUser()
        {
            // Tells the service through GrpcClient to set the per-user "check performed" flag to
            // true.
            GrpcClient.Invoke<IOsquerySvc, Nil>(svc => svc.SetDpcCheckPerformedForUser(true));
        }

        public void Reset()
        {
            LastSecurityCheckStatus = SecurityCheckStatus.NotSelected;
            // Reset followed by Set leaves the event signaled, releasing any thread blocked in
            // Wait.
            securityCheckResetEvent.Reset();
            securityCheckResetEvent.Set();
            // Subscribers always receive false here, whatever the last result was.
            _onSecurityCheck?.Invoke(null, false);
        }

        public string GetStatusCheckDesc()
        {
            switch (LastSecurityCheckStatus)
            {
                case SecurityCheckStatus.NotSelected:
                    // Uses the result's own failure text and falls back to a fixed message when
                    // that text is null or empty.
                    var desc = DpcResult.TotalFailedDescription();
                    return string.IsNullOrEmpty(desc) ? "Security check could not be started" : desc;

                case SecurityCheckStatus.TotalFail:
                    return DpcResult.TotalFailedDescription();

                default:
                    // Other statuses are named directly, for example "Security check Ok" or
                    // "Security check InProgress".
                    return "Security check " + LastSecurityCheckStatus;
            }
        }

        protected virtual DpcData GetDpcStatus()
        {
            var deviceId = _identityProvider.GetIdentity().DeviceId;
            var tenantId = _identityProvider.GetIdentity().TenantId;
            var restful = WebApi.NewSmbWebApiClient().GetDpcBundle(_session, tenantId, deviceId);
            // Only the response's Data is kept; a null Data makes StartTask set NotSelected and
            // skip the check.
            return restful.Data;
        }

        #endregion

        #region Properties

        public event EventHandler<bool> OnSecurityCheck
        {
            add => _onSecurityCheck += value;
            remove => _onSecurityCheck -= value;
        }

        public SecurityCheckStatus LastSecurityCheckStatus
        {
            get => _lastSecurityCheckStatus;
            set => _lastSecurityCheckStatus = value;
        }

        public DpcResult DpcResult { 
            get => _mDpcResult; 
            set => _mDpcResult = value; 
        }
        #endregion
    }
}
