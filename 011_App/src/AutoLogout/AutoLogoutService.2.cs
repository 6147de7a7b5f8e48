/*
 * Schedules a forced logout at 3:00 AM local time on the day a session's refresh token expires, or
 * the day before when expiry falls before 3:00. ApplySession checks a session and, under syncRoot,
 * stores its token, local expiry and computed logout date. HandleSessionStart and
 * HandleSessionRefresh then start a ten-minute check timer, log out at once, or do nothing. Each
 * timer tick runs CheckLogoutDue, which calls PerformAutoLogout once the stored date has passed
 * while the state is Monitoring. That path and HandleIdleTimeout both notify the UI callback,
 * report an event and clear the stored session.
 */
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Sdp;
using System;
using System.Timers;
using Timer = System.Timers.Timer;

namespace AutoLogout
{
    public class AutoLogoutService : AutoLogoutBase
    {
        /// <summary>
        /// Incident type passed to every error report this class builds: timer, token and callback
        /// failures.
        /// </summary>
        private const string AutoLogoutIncidentType = "hm_incidents_detections_auto_logout";

        private static Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Fixed at 3:00 in the constructor; ComputeAutoLogoutDate reads only its Hours for the
        /// day-shift test and then adds the whole span.
        /// </summary>
        private TimeSpan autoLogoutTimeOfDay;
        /// <summary>
        /// Monitoring after a timer start, Ready after a stop, and Expired after a scheduled
        /// logout; CheckLogoutDue acts only in Monitoring.
        /// </summary>
        public LogoutState CurrentState;
        /// <summary>
        /// Holds local time, not UTC. UnixEpoch marks that no session is stored, which
        /// HasValidSession and ResetSession rely on.
        /// </summary>
        public DateTime RefreshTokenExpiration;
        public DateTime AutoLogoutDate;
        private string refreshToken;
        /// <summary>
        /// Guards the session fields and the timer. Monitor locks are re-entrant, so
        /// HandleIdleTimeout can call StopAutoLogoutTimer while already holding this lock.
        /// </summary>
        private readonly object syncRoot;
        private Timer checkTimer;
        private readonly CallbackHolder<ISvcToUiCallbacks> svcToUiCallbacks;
        private readonly IEventReporter eventReporter;

        private CallbackHolder<ISvcToUiCallbacks> GetCallbackHolder()
        {
            return svcToUiCallbacks;
        }

        private ISvcToUiCallbacks GetUiCallbacks()
        {
            // Yields null when the holder is null, so callers use ?. and skip the UI notification
            // instead of throwing.
            return GetCallbackHolder()?.xdcmFeZJ740();
        }

        public AutoLogoutService(
            CallbackHolder<ISvcToUiCallbacks> svcToUiCba,
            IEventReporter _eRPMgr)
        {
            // The UnixEpoch sentinels mean no session is stored until ApplySession accepts one.
            RefreshTokenExpiration = DateTime.UnixEpoch;
            AutoLogoutDate = DateTime.UnixEpoch;
            syncRoot = new object();
            svcToUiCallbacks = svcToUiCba;
            autoLogoutTimeOfDay = new TimeSpan(3, 0, 0);
            // The interval is 600,000 ms. A System.Timers.Timer repeats by default and raises
            // Elapsed on a thread-pool thread; it is not started here, only in
            // StartAutoLogoutTimer.
            checkTimer = new Timer(10 * 60 * 1000);  // 10 min
            checkTimer.Elapsed += OnTimedEvent;
            eventReporter = _eRPMgr;
        }

        public int GetPriority() => 3;

        private bool HasValidSession()
        {
            // Checks the stored fields, not an incoming session; ApplySession sets both together
            // and ResetSession clears both together.
            if (RefreshTokenExpiration == DateTime.UnixEpoch)
            {
                return false;
            }
            if (refreshToken == null)
            {
                return false;
            }
            return true;
        }

        private bool IsValidSession(Session session)
        {
            if (session == null)
            {
                Logger.Info("Auto Logout service received session null object");
                return false;
            }
            if (session.RefreshTokenExpirationUtc == DateTime.UnixEpoch)
            {
                Logger.Info("Auto Logout service received RefreshTokenExpiration UnixEpoch value");
                return false;
            }
            if (session.RefreshToken == null)
            {
                Logger.Info("Auto Logout service received RefreshToken null object");
                return false;
            }

            return true;
        }

        public void StartAutoLogoutTimer()
        {
            lock (syncRoot)
            {
                // Stop old timer on new start
                checkTimer.Stop();

                if (HasValidSession())
                {
                    checkTimer.Start();
                    CurrentState = LogoutState.Monitoring;
                    Logger.Info("Timer for Auto logout started");
                }
            }
        }

        public void StopAutoLogoutTimer()
        {
            lock (syncRoot)
            {
                try
                {
                    // Does nothing when no session is stored, so callers must stop the timer
                    // before ResetSession, or it keeps running.
                    if (HasValidSession())
                    {
                        checkTimer.Stop();
                        CurrentState = LogoutState.Ready;
                        Logger.Info("Timer for Auto logout stoped");
                    }
                }
                catch (Exception ex)
                {
                    var TimerFailure = "Timer Failure";
                    eventReporter.EjTmCZoTO2j(ReportingEvent.BuildHMErrorMessage(
                        AutoLogoutIncidentType,
                        TimerFailure,
                        ex.HResult.ToString(),
                        ex.Message,
                        ex.StackTrace));
                    Logger.Error($"Failure Reason: {TimerFailure}, Error Code: {ex.HResult}, " +
                        $"Error Message: {ex.Message}, Call Stack: {ex.StackTrace}");
                }
            }
        }

        public LogoutState ApplySession(Session session)
        {
            LogoutState result;
            lock (syncRoot)
            {
                // The Expired and Invalid outcomes leave all stored fields untouched, so a
                // rejected session never overwrites the current one.
                if (IsValidSession(session))
                {
                    DateTime localExp = session.RefreshTokenExpirationUtc.ToLocalTime();
                    DateTime futureTimeFromRT = ComputeAutoLogoutDate(localExp);
                    // Example: expiry converts to 14:25 local, so the logout date is 03:00 that
                    // day. If now is later than that 03:00, the session counts as Expired even
                    // though the token is still valid for hours.
                    if (futureTimeFromRT >= DateTime.Now)
                    {
                        RefreshTokenExpiration = session.RefreshTokenExpirationUtc.ToLocalTime();
                        refreshToken = session.RefreshToken;
                        AutoLogoutDate = futureTimeFromRT;
                        result = LogoutState.Ready;
                    }
                    else
                    {
                        result = LogoutState.Expired;
                    }
                }
                else
                {
                    result = LogoutState.Invalid;
                    var InvalidRefreshToken = "Invalid Refresh Token";
                    eventReporter.EjTmCZoTO2j(ReportingEvent.BuildHMErrorMessage(
                        AutoLogoutIncidentType,
                        InvalidRefreshToken,
                        null,
                        null,
                        null));
                    Logger.Error(InvalidRefreshToken);
                }
            }
            return result;
        }

        public LogoutState HandleSessionStart(Session session)
        {
            LogoutState status = ApplySession(session);
            if (status == LogoutState.Invalid)
            {
                Logger.Info("Auto Logout service received, existing from previous session, not valid Refresh Token");
            }
            else if (status == LogoutState.Expired)
            {
                Logger.Info("Auto Logout service received, existing from previous session Refresh Token, but have not enough time for Auto Logout action, so logging out immediately" +
                    $"UTC Refresh TokenExpire:{session.RefreshTokenExpirationUtc}, " +
                    $"In Local Time: {session.RefreshTokenExpirationUtc.ToLocalTime()}," +
                    $"Passted Auto Logout Date: {ComputeAutoLogoutDate(session.RefreshTokenExpirationUtc.ToLocalTime())}");
                // ApplySession stored nothing for the expired session, so PerformAutoLogout logs
                // and reports the fields left from before. These are the epoch values when no
                // earlier session exists.
                PerformAutoLogout();
            }
            else if (status == LogoutState.Ready)
            {
                // ApplySession has just stored this session, so the HasValidSession check inside
                // passes and monitoring begins.
                StartAutoLogoutTimer();
                Logger.Info("Autologout service received, existing from previous session, " +
                $"UTC Refresh Token Expire: {session.RefreshTokenExpirationUtc}, " +
                $"In Local Time: {RefreshTokenExpiration}, Future Autologout Date: {AutoLogoutDate}");
            }
            return status;
        }

        public void HandleSessionRefresh(Session session)
        {

            LogoutState status = ApplySession(session);
            if (status == LogoutState.Invalid)
            {
                Logger.Info("Autologout service received new not valid Refresh Token");
                return;
            }
            else
            {
                Logger.Info($"new UTC Refresh Token Expire received: {session.RefreshTokenExpirationUtc}, " +
                    $"In Local Time: {RefreshTokenExpiration}, Future Autologout Date: {AutoLogoutDate}");
            }

            // For Expired the stored fields keep the previous session. This restart then monitors
            // the earlier logout date, or leaves the timer stopped when nothing is stored.
            StartAutoLogoutTimer(); // Restart refresh token expiration monitoring
        }
        public void HandleIdleTimeout(TimeSpan idleDuration)
        {
            try
            {
                Logger.Info($"Triggering logout due to idle time: {idleDuration.TotalMinutes:F1} minutes");

                lock (syncRoot)
                {
                    // Passes true here and false in PerformAutoLogout; this argument is the only
                    // difference in the callback between the idle logout and the scheduled one.
                    GetUiCallbacks()?.AutoLogoutAct(true);
                    string logoutTime = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    Logger.Info($"Idle timeout logout triggered at: {logoutTime}, " +
                                   $"Idle duration: {idleDuration.TotalMinutes:F1} minutes");

                    eventReporter.EjTmCZoTO2j(ReportingEvent.BuildIdleAutoLogout(idleDuration.TotalMinutes));


                    // Clean up monitoring state
                    StopAutoLogoutTimer();
                    ResetSession();
                }
            }
            catch (Exception ex)
            {
                // Any exception from the callback, the reporter or the cleanup is reported and
                // logged, not rethrown.
                var idleLogoutCallbackFailure = "Idle Logout Callback Failure";
                eventReporter.EjTmCZoTO2j(ReportingEvent.BuildHMErrorMessage(
                    AutoLogoutIncidentType,
                    idleLogoutCallbackFailure,
                    ex.HResult.ToString(),
                    ex.Message,
                    ex.StackTrace));
                Logger.Error($"Failure Reason: {idleLogoutCallbackFailure}, Error Code: {ex.HResult}, " +
                    $"Error Message: {ex.Message}, Call Stack: {ex.StackTrace}");
            }
        }

        private DateTime ComputeAutoLogoutDate(DateTime localZeroBaseResetDate)
        {
            // Day shift flag
            int dayShift = 0;
            // Worked example for the 3:00 setting. An expiry of 14:25:10 minus 0 days and 14:25:10
            // gives midnight, plus 3 h gives 03:00 the same day. An expiry of 01:40:00 is before
            // 3:00, so one extra day is subtracted, giving 03:00 the day before. The result is
            // therefore never after the input. Fractional seconds are not subtracted, so they
            // remain in the result.
            if (localZeroBaseResetDate.Hour < autoLogoutTimeOfDay.Hours)
            {
                // Day shift needed
                dayShift = 1;
            }
            // Local date at midnight + autoLogoutTimeOfDay (3:00 AM)
            return localZeroBaseResetDate
                 - new TimeSpan(dayShift, localZeroBaseResetDate.Hour, localZeroBaseResetDate.Minute, localZeroBaseResetDate.Second)
                 + autoLogoutTimeOfDay;
        }

        private void ResetSession()
        {
            // Clearing these makes HasValidSession false, so later Start and Stop calls do nothing
            // until a new session is applied.
            RefreshTokenExpiration = DateTime.UnixEpoch;
            AutoLogoutDate = DateTime.UnixEpoch;
            refreshToken = null;
        }
        public void CheckLogoutDue()
        {
            // Due once now reaches AutoLogoutDate. With a 03:00 date, the first tick at or after
            // 03:00 logs out, so the logout can lag by up to the ten-minute interval.
            if ((AutoLogoutDate - DateTime.Now).TotalMinutes <= 0 && CurrentState == LogoutState.Monitoring)
            {
                PerformAutoLogout();
                // PerformAutoLogout has already set Expired, so later ticks would not repeat the
                // logout; stopping ends the ticks altogether.
                checkTimer.Stop();

            }
        }
        private void PerformAutoLogout()
        {
            try
            {
                lock (syncRoot)
                {
                    GetUiCallbacks()?.AutoLogoutAct(false);
                    // The fields are read for the log and the report before ResetSession clears
                    // them at the end.
                    string convertedSessionTime = RefreshTokenExpiration.ToString("yyyy-MM-dd HH:mm:ss");
                    string convertedFutureTime = AutoLogoutDate.ToString("yyyy-MM-dd HH:mm:ss");
                    // TimeSpan.Days keeps only whole days, truncated toward zero. An expiry 1 day
                    // 20 hours away reports 1; one already passed reports zero, or a negative
                    // count once more than a day has gone.
                    double sessionTimeRemaining = (RefreshTokenExpiration - System.DateTime.Now).Days;
                    Logger.Info($"Agent session expiration date is: {convertedFutureTime}, " +
                        $"Refresh Token Expiration: {convertedSessionTime}");

                    eventReporter.EjTmCZoTO2j(ReportingEvent.BuildWorkspaceAutoLogout(sessionTimeRemaining));

                    CurrentState = LogoutState.Expired;

                    ResetSession();
                }
            }
            catch (System.Exception ex)
            {
                var clientCallbackFailure = "Client Callback Failure";
                eventReporter.EjTmCZoTO2j(ReportingEvent.BuildHMErrorMessage(
                    AutoLogoutIncidentType,
                    clientCallbackFailure,
                    ex.HResult.ToString(),
                    ex.Message,
                    ex.StackTrace));
                Logger.Error($"Failure Reason: {clientCallbackFailure}, Error Code: {ex.HResult}, " +
                    $"Error Message: {ex.Message}, Call Stack: {ex.StackTrace}");
            }

        }

        /// <summary>
        /// Elapsed handler wired in the constructor; each ten-minute tick only delegates to
        /// CheckLogoutDue.
        /// </summary>
        private void OnTimedEvent(object sender, ElapsedEventArgs e)
        {
            CheckLogoutDue();
        }
    }
}
