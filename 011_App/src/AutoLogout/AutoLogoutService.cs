using System;
using System.Threading;
using App.Ipc;
using ChinaProbeResults;
using NLog;
using DorlaTor.Agent.Analytics;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Sdp;
using SessionControl;
using ApplyResult = global::AutoLogout.AutoLogoutState;

namespace AutoLogout;

/// <summary>
///     Service wrapper responsible for operating the auto-sign-out workflow.
///     <para />
///     In case of the user logged-in to a workspace, we use the session tokens timeout to schedule the logout.
/// </summary>
/// <seealso cref="ISessionTracker" />
public class AutoLogoutService : ISessionTracker, IDisposable
{
    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    private TimeSpan _idleMaxDuration;
    public ApplyResult State;
    public DateTime SessionExpiration;
    public DateTime ScheduledLogout;
    private readonly object _lockObj = new();
    private readonly System.Timers.Timer _logoutTimer;
    private readonly IHolder<ISvcToUiCallbacks> _ServiceToUiCallbacks;
    private Action<DateTime, bool> _autoLogoutArmed;
    private Action _autoLogoutDisarmed;
    private readonly YarkonEventReporter _eventReporter;
    private readonly Func<DateTime> _nowProvider;
    private bool _isRefreshless;
    private bool _isDisposed;

    public long GetElapsedTicks()
        => 600;

    private IHolder<ISvcToUiCallbacks> ServiceToUiCallbacksHolder => _ServiceToUiCallbacks;

    private ISvcToUiCallbacks ServiceToUiCallbacks => ServiceToUiCallbacksHolder?.GetValue();

    public void AddAutoLogoutArmed(Action<DateTime, bool> handler)
    {
        var current = _autoLogoutArmed;
        Action<DateTime, bool> expected;
        do
        {
            expected = current;
            var combined = (Action<DateTime, bool>)Delegate.Combine(expected, handler);
            // Lock-free add: if another thread swapped the list between the read and the exchange,
            // retry with the newer list so neither handler is lost.
            current = Interlocked.CompareExchange(ref _autoLogoutArmed, combined, expected);
        } while (current != expected);
    }

    public void RemoveAutoLogoutArmed(Action<DateTime, bool> handler)
    {
        var current = _autoLogoutArmed;
        Action<DateTime, bool> expected;
        do
        {
            expected = current;
            // Removing a handler that isn't subscribed leaves the list unchanged; removing the
            // last one leaves null.
            var remaining = (Action<DateTime, bool>)Delegate.Remove(expected, handler);
            current = Interlocked.CompareExchange(ref _autoLogoutArmed, remaining, expected);
        } while (current != expected);
    }

    public void AddAutoLogoutDisarmed(Action handler)
    {
        var current = _autoLogoutDisarmed;
        Action expected;
        do
        {
            expected = current;
            var combined = (Action)Delegate.Combine(expected, handler);
            current = Interlocked.CompareExchange(ref _autoLogoutDisarmed, combined, expected);
        } while (current != expected);
    }

    public void RemoveAutoLogoutDisarmed(Action handler)
    {
        var current = _autoLogoutDisarmed;
        Action expected;
        do
        {
            expected = current;
            var remaining = (Action)Delegate.Remove(expected, handler);
            current = Interlocked.CompareExchange(ref _autoLogoutDisarmed, remaining, expected);
        } while (current != expected);
    }

    public AutoLogoutService(IHolder<ISvcToUiCallbacks> serviceToUiCallbacks, YarkonEventReporter eventReporter)
        : this(serviceToUiCallbacks, eventReporter, () => DateTime.Now)
    {
    }

    /// <summary>
    ///     Aggregates all wiring for auto-sign-out, both on the server side and the client side.
    /// </summary>
    /// <param name="serviceToUiCallbacks">IPC object for communicating with the client side.</param>
    /// <param name="eventReporter">Service to report internal auto-logout and idle-logout issues</param>
    /// <param name="nowProvider">Scheduling time source; compared against local session ends.</param>
    internal AutoLogoutService(IHolder<ISvcToUiCallbacks>
        serviceToUiCallbacks,
        YarkonEventReporter eventReporter, Func<DateTime> nowProvider)
    {
        // UnixEpoch serves as the "nothing scheduled" sentinel for both fields; see
        // IsLogoutScheduled.
        SessionExpiration = DateTime.UnixEpoch;
        ScheduledLogout = DateTime.UnixEpoch;
        _ServiceToUiCallbacks = serviceToUiCallbacks;
        // Reused as the cutoff hour in AlignToCutoffHour, where only its Hours part (3) counts, so
        // changing this value also moves the refresh-token sign-out hour.
        _idleMaxDuration = TimeSpan.FromHours(3);
        // Created stopped; only StartTracking starts it, and it repeats until stopped.
        _logoutTimer = new System.Timers.Timer
        {
            Interval = TimeSpan.FromMinutes(10).TotalMilliseconds
        };
        _logoutTimer.Elapsed += HandleTimer;
        _eventReporter = eventReporter;
        _nowProvider = nowProvider;
    }

    public int CutoffHours()
        => 3;

    private bool IsLogoutScheduled()
        => ScheduledLogout != DateTime.UnixEpoch;

    private DateTime GetScheduledSignOut()
    {
        // Both the timer and the fire check go through here, so they always agree on the earlier
        // time for refreshless sessions.
        if (!_isRefreshless)
            return ScheduledLogout;
        // Refreshless sessions are logged out a minute earlier - the correction lives here,
        // in scheduling
        return ScheduledLogout - TimeSpan.FromSeconds(60);
    }

    /// <summary>
    /// Next timer period in milliseconds: the time remaining until the scheduled sign-out, clamped
    /// to [1 second, 10 minutes], so a session end is picked up within at most 10 minutes
    /// </summary>
    private double GetNextInterval(DateTime armedUntil)
        => Math.Clamp((armedUntil - _nowProvider()).TotalMilliseconds +
                      TimeSpan.FromSeconds(1).TotalMilliseconds,
            TimeSpan.FromSeconds(1).TotalMilliseconds, TimeSpan.FromMinutes(10).TotalMilliseconds);

    /// <summary>
    /// Determines the session end with regard to the credentials policy: no refresh token ⇒
    /// derives the end from the token expirations, else: RefreshTokenExpiration moved back
    /// to the cutoff hour.
    /// </summary>
    /// <returns>Local time. UnixEpoch when none is available.</returns>
    private DateTime GetSessionEnd(Session session)
    {
        if (session == null)
        {
            _logger.Warn("Auto Logout service received session null object");
            return DateTime.UnixEpoch;
        }

        if (session.HasNoRefreshToken())
        {
            var utc = session.GetSessionEndWithoutRefreshTokenUtc();
            if (utc == DateTime.UnixEpoch)
            {
                _logger.Warn(
                    $"Auto Logout service received a session with neither a refresh token nor an access/TCP token expiration");
                return DateTime.UnixEpoch;
            }

            var endWithoutRefreshToken = utc.ToLocalTime();
            _logger.Info(
                $"Session carries no refresh token (Credentials Policy); session end {endWithoutRefreshToken:yyyy-MM-dd HH:mm:ss} (local) taken from its token expirations " +
                $"- TCP: {session.TcpTokenExpirationUtc:yyyy-MM-dd HH:mm:ss}, " +
                $"access: {session.AccessTokenExpirationUtc:yyyy-MM-dd HH:mm:ss} (both UTC)");
            return endWithoutRefreshToken;
        }

        if (session.RefreshTokenExpirationUtc == DateTime.UnixEpoch)
        {
            _logger.Warn(
                "Auto Logout service received RefreshTokenExpiration UnixEpoch value alongside a non-empty refresh token");
            return DateTime.UnixEpoch;
        }

        return AlignToCutoffHour(session.RefreshTokenExpirationUtc.ToLocalTime());
    }

    public void StartTracking()
    {
        var wantsNotifyArmed = false;
        var scheduledLogout = DateTime.UnixEpoch;
        var refreshless = false;
        lock (_lockObj)
        {
            // Dispose contract: once this instance is disposed, do not touch the timer / state,
            // as the arm below would restart the stopped timer.
            if (_isDisposed)
            {
                _logger.Warn("Auto logout arm requested after dispose; the service is stopping");
                return;
            }

            // Stopped before the interval changes so a re-arm restarts the countdown from now.
            _logoutTimer.Stop();
            // With nothing scheduled, the timer stays stopped and State is left as it was.
            if (IsLogoutScheduled())
            {
                var armedUntil = GetScheduledSignOut();
                _logoutTimer.Interval = GetNextInterval(armedUntil);
                _logoutTimer.Start();
                State = ApplyResult.Armed; // Log out is scheduled and the timer is ticking
                _logger.Info(
                    $"Timer for Auto logout started. Session end: {ScheduledLogout:yyyy-MM-dd HH:mm:ss}, " +
                    $"scheduled sign-out: {armedUntil:yyyy-MM-dd HH:mm:ss}, " +
                    $"next check in {_logoutTimer.Interval / 1000.0:F0}s");
                wantsNotifyArmed = true;
                scheduledLogout = ScheduledLogout;
                refreshless = _isRefreshless;
            }
        }

        // Outside the lock, only scalars captured inside it, whatever the subscriber's cost.
        if (wantsNotifyArmed)
            NotifyArmed(scheduledLogout, refreshless);
    }

    public void StopTracking()
    {
        var wantsNotifyDisarmed = false;
        lock (_lockObj)
        {
            try
            {
                // Nothing scheduled means nothing to disarm, so no notification is sent.
                if (IsLogoutScheduled())
                {
                    _logoutTimer.Stop();
                    State = ApplyResult.Success;
                    _logger.Info("Timer for Auto logout stoped");
                    wantsNotifyDisarmed = true;
                }
            }
            catch (Exception ex)
            {
                var failureReason = "Timer Failure";

                _eventReporter.ReportEvent(ReportingEvent.BuildHMErrorMessage(
                    "hm_incidents_detections_auto_logout",
                    failureReason, ex.HResult.ToString(),
                    ex.Message, ex.StackTrace));

                _logger.Warn(ex, $"Failure Reason: {failureReason}, Error Code: {ex.HResult}");
            }
        }

        if (wantsNotifyDisarmed)
            NotifyDisarmed();
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        lock (_lockObj)
        {
            // Repeat calls are ignored, and the flag is what StartTracking, SetTimeout and Logout
            // check.
            if (_isDisposed) return;
            _isDisposed = true;
            _logoutTimer.Stop();
            _logoutTimer.Dispose();
            _logger.Info("Timer for Auto logout disposed");
        }
    }

    public ApplyResult ScheduleSession(Session session)
    {
        lock (_lockObj)
        {
            var result = GetSessionEnd(session);
            if (result == DateTime.UnixEpoch)
            {
                var failureReason = "Invalid Refresh Token";

                _eventReporter.ReportEvent(ReportingEvent.BuildHMErrorMessage(
                    "hm_incidents_detections_auto_logout",
                    failureReason, null, null, null));

                _logger.Error(failureReason);
                return ApplyResult.NoValidReferenceTime;
            }

            // Reference the same token end the scheduling path uses (session end),
            // not the *calculated* scheduled sign-off time.
            if (result >= _nowProvider())
            {
                var refreshless = session.HasNoRefreshToken();
                // For refresh-token sessions, SessionExpiration keeps the raw refresh expiry while
                // ScheduledLogout holds the cutoff-aligned time, which can be up to a day earlier.
                SessionExpiration = refreshless
                    ? result
                    : session.RefreshTokenExpirationUtc.ToLocalTime();
                ScheduledLogout = result;
                _isRefreshless = refreshless;
                return ApplyResult.Success;
            }

            _logger.Warn(
                $"Auto Logout service received a session whose end {result:yyyy-MM-dd HH:mm:ss} (local) has already passed");
            return ApplyResult.SessionEndAlreadyPassed;
        }
    }

    /// <summary>
    /// Restores the logout schedule of a session carried over from a previous session.
    /// </summary>
    public ApplyResult GetSessionState(Session session)
    {
        var result = ScheduleSession(session);

        if (result == ApplyResult.NoValidReferenceTime)
        {
            _logger.Warn(
                "Auto Logout service received, existing from previous session, no schedulable session end");
            return result;
        }

        // The session end has already passed: workspace sign-out immediately.
        if (result == ApplyResult.SessionEndAlreadyPassed)
        {
            _logger.Warn(
                "Auto Logout service received, existing from previous session, an already-passed session end, so logging out immediately");
            // A passed end is signed out at once without arming the timer; LogFireMarkers then
            // takes its "no local schedule" branch because ScheduleSession stored nothing.
            Logout();
            return result;
        }

        // Only reached on Success, the one remaining result.
        StartTracking();

        _logger.Info(
            $"Autologout service received, existing from previous session, session expiration: {SessionExpiration}, Future Autologout Date: {ScheduledLogout}");
        return result;
    }

    public void RegisterSession(Session session)
    {
        var result = ScheduleSession(session);

        // Covers both an unusable session end and one already past; neither arms the timer nor
        // signs out.
        if (result != ApplyResult.Success)
        {
            _logger.Warn(
                $"Autologout service received a new session with no schedulable session end " +
                $"({result})");
            return;
        }

        _logger.Info($"new session expiration received: {SessionExpiration}, " +
                     $"Future Autologout Date: {ScheduledLogout}");
        StartTracking();
    }

    public void SetTimeout(TimeSpan idleTime)
    {
        try
        {
            _logger.Info($"Triggering logout due to idle time: {idleTime.TotalMinutes:F1} minutes");
            lock (_lockObj)
            {
                // Idle timeout is a logout event too: honour the same dispose contract.
                if (_isDisposed)
                {
                    _logger.Warn("Idle logout reached after dispose; the service is stopping, so skipping the sign-out");
                    return;
                }

                // Null when the holder or its value is missing; the sign-out is then skipped but
                // the report and reset still happen.
                ServiceToUiCallbacks
                    ?.AutoLogoutAct(isIdleLogout: true); // The only place where this flag is set to true

                var nowStr = DateTime.Now
                    .ToString("yyyy-MM-dd HH:mm:ss");
                _logger.Trace($"Idle timeout logout triggered at: {nowStr}, " +
                              $"Idle duration: {idleTime.TotalMinutes:F1} minutes");

                _eventReporter.ReportEvent(ReportingEvent.BuildIdleAutoLogout(idleTime.TotalMinutes));
                // The lock is reentrant, so StopTracking's own lock doesn't block here; its disarm
                // notification therefore runs while the lock is held.
                StopTracking();

                // The client is signing out, so the scheduling state is reset here
                // rather than leaking into the next session.
                ResetSchedule();
            }
        }
        catch (Exception ex)
        {
            var failureReason = "Idle Logout Callback Failure";

            _eventReporter.ReportEvent(ReportingEvent.BuildHMErrorMessage(
                "hm_incidents_detections_auto_logout",
                failureReason, ex.HResult.ToString(),
                ex.Message, ex.StackTrace));

            _logger.Warn(ex, $"Failure Reason: {failureReason}, Error Code: {ex.HResult}");
        }
    }

    /// <summary>
    /// Moves the time back to the latest cutoff hour at or before it (previous day when earlier than the cutoff)
    /// </summary>
    /// <param name="dt"></param>
    /// <returns></returns>
    private DateTime AlignToCutoffHour(DateTime dt)
    {
        var dayAdded = 0;

        // Only the hour is compared. 14:25:10 becomes 03:00 the same day; 01:30:00 is earlier than
        // 3, so it becomes 03:00 of the previous day.
        if (dt.Hour < _idleMaxDuration.Hours)
        {
            dayAdded = 1;
        }

        // Subtracts the time of day down to whole seconds, one extra day if needed, then adds the
        // cutoff; sub-second parts of dt are carried through.
        return dt - new TimeSpan(dayAdded, dt.Hour, dt.Minute, dt.Second) + _idleMaxDuration;
    }

    private void ResetSchedule()
    {
        // Reset for next session
        SessionExpiration = DateTime.UnixEpoch;
        ScheduledLogout = DateTime.UnixEpoch;
        _isRefreshless = false;
    }

    /// <summary>
    ///    This exists only for testing purposes, as OS timer event handler is not visible to unit of testing framework
    /// </summary>
    public void CheckLogout()
    {
        lock (_lockObj)
        {
            var scheduledSignOut = GetScheduledSignOut();
            // Before the sign-out time, re-aim the next tick at it; this is how the 10-minute cap
            // converges onto the exact time.
            if (_nowProvider() < scheduledSignOut)
            {
                // Only adjusts a running timer, so a check called directly while stopped doesn't
                // affect it.
                if (_logoutTimer.Enabled)
                    _logoutTimer.Interval = GetNextInterval(scheduledSignOut);
                return;
            }

            // Past the time but not armed, for example after a sign-out already reset the schedule
            // to UnixEpoch; stop the timer without signing out again.
            if (State != ApplyResult.Armed)
            {
                _logoutTimer.Stop();
                _logger.Info($"Auto logout orphan check disarmed; state {State}");
                return;
            }

            Logout();
            // Stopped after the sign-out so a repeating tick can't call Logout twice.
            _logoutTimer.Stop();
        }
    }

    private void Logout()
    {
        try
        {
            // Logout is a client callback, so it honours the same dispose contract:
            // a late timer tick past Dispose must not call client UI.
            lock (_lockObj)
            {
                if (_isDisposed)
                {
                    _logger.Warn("Auto logout reached after dispose; the service is stopping, so skipping the sign-out");
                    return;
                }

                LogFireMarkers();
                ServiceToUiCallbacks?.AutoLogoutAct(isIdleLogout: false);

                var refreshTokenExpirationDateString = SessionExpiration.ToString("yyyy-MM-dd HH:mm:ss");
                var autologoutDateString = ScheduledLogout.ToString("yyyy-MM-dd HH:mm:ss");
                // Whole days left until the session expiration; negative once it has passed.
                var refreshLifeSpan = (SessionExpiration - DateTime.Now).Days;
                _logger.Trace($"Agent session expiration date is: {autologoutDateString}, " +
                              $"Refresh Token Expiration: {refreshTokenExpirationDateString}");

                _eventReporter.ReportEvent(ReportingEvent.BuildWorkspaceAutoLogout(refreshLifeSpan));
                // Makes any later tick take the "not armed" branch in CheckLogout and stop the
                // timer.
                State = ApplyResult.SessionEndAlreadyPassed;
                // Reset happens after the log and report, which still read the session values.
                ResetSchedule();
            }
        }
        catch (Exception ex)
        {
            var failureReason = "Client Callback Failure";

            _eventReporter.ReportEvent(ReportingEvent.BuildHMErrorMessage(
                "hm_incidents_detections_auto_logout",
                failureReason, ex.HResult.ToString(),
                ex.Message, ex.StackTrace));

            _logger.Warn(ex, $"Failure Reason: {failureReason}, Error Code: {ex.HResult}");
        }

        // Sits outside the try, so subscribers hear of the disarm even when the client callback
        // threw. The early return on dispose skips it.
        NotifyDisarmed();
    }

    /// <summary>
    /// Logs the local-clock markers around an actual sign-out, so a fire that doesn't match the schedule can be
    /// told apart afterwards.
    /// </summary>
    private void LogFireMarkers()
    {
        var fireNowStr = _nowProvider().ToString("yyyy-MM-dd HH:mm:ss");
        // Checked before any reset, so a scheduled fire still logs both times.
        if (!IsLogoutScheduled())
        {
            // A session restored already past its end arms nothing, so there is no local schedule to log.
            _logger.Info($"Auto logout fired at {fireNowStr}; restored session was already past its end - no local schedule");
            return;
        }

        var scheduledStr = GetScheduledSignOut().ToString("yyyy-MM-dd HH:mm:ss");
        var sessionEndStr = ScheduledLogout.ToString("yyyy-MM-dd HH:mm:ss");
        _logger.Info($"Auto logout fired at {fireNowStr}; scheduled sign-out {scheduledStr}, " +
                     $"session end {sessionEndStr}");
    }

    /// <summary>
    /// Fires the observability event; the empty list means unsubscribed, the usual case.
    /// Subscriber cost is their own problem, but a throwing subscriber must not skip the rest
    /// of the auto-logout flow, sign-out included.
    /// </summary>
    private void NotifyArmed(DateTime armedUntil, bool refreshless)
    {
        try
        {
            // Read once into the null-conditional, so a concurrent add or remove can't null it
            // between the check and the call.
            _autoLogoutArmed?.Invoke(armedUntil, refreshless);
        }
        catch (Exception ex)
        {
            _logger.Warn(ex, "OnAutoLogoutArmed subscriber threw; auto-logout flow continues");
        }
    }

    /// <summary>
    /// Fires the observability event; the empty list means unsubscribed, the usual case.
    /// Subscriber cost is their own problem, but a throwing subscriber must not skip the
    /// disarm bookkeeping, idle disarm included.
    /// </summary>
    private void NotifyDisarmed()
    {
        try
        {
            _autoLogoutDisarmed?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.Warn(ex, "OnAutoLogoutDisarmed subscriber threw; auto-logout flow continues");
        }
    }

    internal double GetTimerInterval() => _logoutTimer.Interval;
    internal bool IsTimerEnabled() => _logoutTimer.Enabled;

    /// <summary>
    /// Invokes the Auto logout expiration handler when auto logout time is reached
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void HandleTimer(object sender, System.Timers.ElapsedEventArgs e)
    {
        CheckLogout();
    }
}
