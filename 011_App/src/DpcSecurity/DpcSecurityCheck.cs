/*
 * Fetches a DPC bundle from the web API, passes it as JSON to the osquery service for evaluation,
 * uploads the result and raises Completed with whether every check passed. StartSessionAsync must
 * run first, because it stores the session, tenant and device used by every web call, loads the
 * bundle and starts the first check. A ManualResetEventSlim gate is reset while a check is under
 * way and set when it ends, and WaitForGateAsync lets callers block on it. When a failed bundle
 * has type "adDomain", the check is repeated, up to three attempts in total.
 */
using System.DirectoryServices.AccountManagement;
using Newtonsoft.Json;
using NLog;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Osquery;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.WebApiInterface;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Timer = System.Timers.Timer;
namespace DpcSecurity;
public class DpcSecurityCheck
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
    private readonly IOsquerySvc _osquerySvc;
    private readonly ClientHost _clientHost;
    private Timer _timer;
    protected DpcData DpcBundle;
    private Session _session;
    private string _tenantId;
    private string _deviceId;
    public SecurityCheckStatus SecurityStatus { get; set; }
    public event EventHandler<bool> Completed;
    public DpcResult CheckResult { get; set; }
    /// <summary>
    /// Starts signaled, so WaitForGateAsync returns at once until a session resets it.
    /// </summary>
    private readonly ManualResetEventSlim _gate;
    private ManualResetEventSlim Gate => _gate;
    public DpcSecurityCheck(dlnIKsrLOGYmp6c1X1Ut.t14MCkrLnESsS9F1ERYM wmiMethods, IOsquerySvc osquerySvc, ClientHost eventLogging)
    {
        _gate = new ManualResetEventSlim(true);
        _osquerySvc = osquerySvc;
        _clientHost = eventLogging;
    }
    private async Task<bool> ReadDpcChecksAsync()
    {
        // Three attempts, each failure followed by a 10 second delay. A successful call whose Data
        // is null still returns true, and StartSessionAsync handles that as NotStarted.
        for (int i = 0; i < 3; i++)
        {
            try
            {
                DpcBundle = LoadDpcBundle();
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error reading dpc checks");

                // wait 10 seconds then retry.
                await Task.Delay(10000);
            }
        }

        return false;
    }

    /// <summary>
    /// Lets RunDpcCheckAsync report a retry request back to RunCheck, since async methods cannot
    /// take ref or out parameters.
    /// </summary>
    private class RetryFlag
    {
        public bool ShouldRetry { get; set; }
    }

    /// <summary>
    /// Once a previous run has left the status Failed, later calls stop the timer and exit without
    /// touching the gate or raising Completed.
    /// </summary>
    private async void RunCheck(object sender, System.Timers.ElapsedEventArgs e)
    {
        if (SecurityStatus == SecurityCheckStatus.Failed)
        {
            CancelSchedule();
            return;
        }
        // retries counts attempts. With an adDomain failure every time, it goes 1→2→3→4, so
        // RunDpcCheckAsync runs three times before the loop exits.
        int retries = 1;
        RetryFlag flags = new();
        flags.ShouldRetry = true;
        bool failed = true;
        // The gate is released below only after all retries and failure reporting are done.
        Gate.Reset();//Lock it before start operation, released once the check is done
        do
        {
            failed = await RunDpcCheckAsync(flags);
            if (flags.ShouldRetry)
            {
                _logger.Debug($"Retry {retries} of 3 was failed in Active Directory domain test!");
                retries++;
                await Task.Delay(10000);
            }
        } while (flags.ShouldRetry && retries <= 3);
        if (failed)
        {
            _clientHost.E5IrKIwwHlj(ReportingEvent.BuildEvent("Dpc", "dpc|device_dpc_failed")
                                                    .WithError(string.Empty, CheckResult?.TotalFailedDescription()));
            vYoNODrVFem3EAT6FrtZ.tNV8xRrVAoC3W3M9iqRu.wfMrJ6EhTRa("SELECT * FROM logged_in_users");
            vYoNODrVFem3EAT6FrtZ.tNV8xRrVAoC3W3M9iqRu.wfMrJ6EhTRa("SELECT * FROM logon_sessions");
            try
            {
                using var principalContext =
                    new PrincipalContext(ContextType.Domain);
                _logger.Debug($"Connected AD server: {principalContext.ConnectedServer}");
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, $"Failed to find connected AD server");
            }
        }
        Gate.Set();
        // The sender is null and the argument is true when the check passed.
        Completed?.Invoke(null, !failed);
    }

    /// <summary>
    /// Returns true when the check failed. A null CheckResult also counts as a failure. Without a
    /// loaded bundle, it returns false and sets NotStarted.
    /// </summary>
    private async Task<bool> RunDpcCheckAsync(RetryFlag _flagss)
    {
        SecurityStatus = SecurityCheckStatus.Checking;
        // Cleared on every attempt, so a retry happens only if this run finds an adDomain bundle
        // among the failures.
        _flagss.ShouldRetry = false;
        var result = false;
        if (DpcBundle != null)
        {
            CheckResult = await ProcessDpcBundle();

            // An upload error is logged and does not change the pass/fail outcome.
            try
            {
                UploadResults();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Error sending DPC results");
            }

            result = CheckResult == null || !CheckResult.TotalResult;
            SecurityStatus = result ? SecurityCheckStatus.Failed : SecurityCheckStatus.Succeeded;
            _logger.Debug($"Finished processing dpc bundle, failed={result}");
            if (result)
            {
                _logger.Debug("DPC failed bundles:");
                foreach (var query in CheckResult.Data.Bundles.SelectMany(x => x.Queries))
                {
                    _logger.Debug($"Query Id: {query.Id} ({query.Result}) [{string.Join(",", query.Payload.Failed)}]");
                }

                foreach (var bundle in CheckResult.Data.Bundles)
                {
                    if (bundle.Type == "adDomain")
                    {
                        _flagss.ShouldRetry = true;
                    }
                }
            }
            else
            {
                _logger.Debug($"DPC passed all bundles");
            }
        }
        else
        {
            SecurityStatus = SecurityCheckStatus.NotStarted;
        }

        return result;
    }

    protected virtual void UploadResults() =>
        WebApi.NewSmbWebApiClient().UploadDpcCheckResults(_session, _tenantId, _deviceId,
                                                                CheckResult);

    /// <summary>
    /// The gate is reset before the bundle is read and released on each early return. On the normal
    /// path, RunCheck releases it when the check ends.
    /// </summary>
    public async Task StartSessionAsync(Session session, string tenantId, string deviceId)
    {
        Gate.Reset();
        _session = session;
        _tenantId = tenantId;
        _deviceId = deviceId;
        // Drops any timer from a previous session, so ScheduleChecks can create a new one.
        CancelSchedule();

        if (!await ReadDpcChecksAsync())
        {
            SecurityStatus = SecurityCheckStatus.Failed;
            Gate.Set(); //Release it
            return;
        }

        if (DpcBundle == null)
        {
            SecurityStatus = SecurityCheckStatus.NotStarted;
            Gate.Set(); //Release it
            return;
        }

        if (DpcBundle.RunAt.Type == DpcRunAtType.Interval)
        {
            ScheduleChecks(DpcBundle.RunAt.Interval);
        }
        //Run it async so the caller is released just after the check starts
        await Task.Run(RunCheckNow)
                  .ContinueWith(t => t.Exception != null,
                                TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// Does nothing if a timer already exists. The interval is given in seconds, so 300 becomes
    /// 300000 ms.
    /// </summary>
    void ScheduleChecks(int intervalSeconds)
    {
        if (_timer != null)
        {
            return;
        }

        _timer = new Timer();
        _timer.Elapsed += OnTimerElapsed;
        // With AutoReset false, Elapsed is raised once per Start.
        _timer.AutoReset = false;
        _timer.Interval = intervalSeconds * 1000;
        _timer.Start();
    }
    void OnTimerElapsed(object sender, System.Timers.ElapsedEventArgs args)
    {
        // Only catches exceptions thrown before RunCheck's first await, because later ones surface
        // inside the async void method.
        try
        {
            RunCheck(sender, args);
        }
        catch
        {
            //Ignore any exceptions.
        }
    }
    private void RunCheckNow()
    {
        RunCheck(null, null);
    }
    public void CancelSchedule()
    {
        if (_timer == null)
        {
            return;
        }

        _timer.Stop();
        _timer = null;
    }
    public async Task WaitForGateAsync(CancellationToken cancellationToken = default)
    {
        // The blocking wait runs on a thread-pool thread. A cancelled token throws
        // OperationCanceledException.
        await Task.Run(() => Gate.Wait(cancellationToken));
    }
    public virtual Task<DpcResult> ProcessDpcBundle()
    {
        _logger.Debug("Processing dpc bundle...");
        // Evaluates whatever DpcBundle currently holds, serialized with Newtonsoft.Json.
        return _osquerySvc.ProcessDpcBundle(JsonConvert.SerializeObject(DpcBundle));
    }

    protected virtual DpcData LoadDpcBundle()
    {
        return WebApi.NewSmbWebApiClient().GetDpcBundle(_session, _tenantId, _deviceId)
                     .Data;
    }

    public void MarkDpcCheckPerformed() => _osquerySvc.SetDpcCheckPerformedForUser(true);

    public void CompleteCheck()
    {
        SecurityStatus = SecurityCheckStatus.NotStarted;
        // Reset followed by Set leaves the gate signaled, releasing any waiters.
        Gate.Reset();
        Gate.Set();
        // Reports the run as not passed.
        Completed?.Invoke(null, false);
    }

    public string GetStatusDescription()
    {
        if (CheckResult == null)
        {
            return "Security check - result is empty";
        }
        // Failed returns the failure description. NotStarted falls back to a fixed message when
        // the description is empty. Any other status is named in the text.
        switch (SecurityStatus)
        {
            case SecurityCheckStatus.Failed:
                return CheckResult.TotalFailedDescription();
            case SecurityCheckStatus.NotStarted:
                var result = CheckResult.TotalFailedDescription();
                return string.IsNullOrEmpty(result)
                    ? "Security check could not be started"
                    : result;
            default:
                return $"Security check ${SecurityStatus.ToString()}";
        };
    }

}
