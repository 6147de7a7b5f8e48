/*
 * Schedules an automatic logout from a session's refresh-token expiry and fires it through the UI
 * callback. HandleExistingSession and HandleNewSession pass a Session to saveSessionData, which
 * validates it, derives the logout time with FixFixInvalidDate and stores expiry, token and
 * schedule. StartAutoLogoutTimer then arms a repeating 10-minute timer. Each tick runs
 * CheckLogoutDue, which calls AutoLogoutAct once the scheduled time has passed while State is
 * RUNNING. AutoLogoutAct notifies the UI, sets State to ACTIVE and clears the stored data, with
 * DateTime.UnixEpoch and a null token serving as the shared "no session" markers.
 */
using EventSources;
using NLog;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Sdp;
using System;
using Timer = System.Timers.Timer;

namespace AutoLogout
{
    public class AutoLogoutService
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Gives the hour of day used as the logout time by FixFixInvalidDate; only its Hours
        /// component is compared there, but the whole span is added.
        /// </summary>
        private TimeSpan AutoLogoutAfter_time;
        /// <summary>
        /// Set to RUNNING by StartAutoLogoutTimer, NOT_STARTED by StopAutoLogoutTimer and ACTIVE
        /// after a logout fires; CheckLogoutDue acts only while it is RUNNING.
        /// </summary>
        public AutoLogoutState State;

        /// <summary>
        /// Held in local time; UnixEpoch means no session has been saved or the data was cleared.
        /// </summary>
        public DateTime RefreshTokenExpiry = DateTime.UnixEpoch;
        public DateTime ScheduledLogoutTime = DateTime.UnixEpoch;
        private string currRefreshToken;

        private readonly object _LockObject;
        private Timer _autoLogoutActTimer;
        private readonly IEventSource<ISvcToUiCallbacks> uiCallback;

        private IEventSource<ISvcToUiCallbacks> uiCallBack => uiCallback;
        private ISvcToUiCallbacks uiCallback_Callback() => uiCallBack?.GetCurrent();

        public AutoLogoutService(IEventSource<ISvcToUiCallbacks> _uiCallback)
        {
            _LockObject = new object();
            uiCallback = _uiCallback;
            AutoLogoutAfter_time = new System.TimeSpan(3, 0, 0);
            // System.Timers.Timer repeats by default, so the check runs every 10 minutes until
            // stopped and a logout can fire up to about 10 minutes after ScheduledLogoutTime.
            _autoLogoutActTimer = new Timer(600000);//10 minuts
            _autoLogoutActTimer.Elapsed += (sender, args) =>
            {
                RunAutologoutActTimer();
            };
        }
        /// <summary>
        /// Returns a literal that matches the 3-hour span set in the constructor; it does not read
        /// AutoLogoutAfter_time.
        /// </summary>
        public int GetLogoutOffsetHours()
        { return 3;
        }

        /// <summary>
        /// Checks the stored fields, not a Session; after ClearOldSessionData it returns false,
        /// which makes both the start and stop methods do nothing.
        /// </summary>
        private bool SessionDataExist()
        {
            if (RefreshTokenExpiry == DateTime.UnixEpoch)
            { return false; }
            else if (currRefreshToken == null)
            { return false; }

            return true;
        }

        /// <summary>
        /// Validates an incoming Session and logs which check failed; a UnixEpoch expiry or a null
        /// token is rejected just like a null session.
        /// </summary>
        private bool sessionDataExist(Session a)
        {
            if (a == null)
            {
                logger.Info("Auto Logout service received session null object");
                return false;
            }
            else if (a.RefreshTokenExpirationUtc == DateTime.UnixEpoch)
            {
                logger.Info("Auto Logout service received RefreshTokenExpiration UnixEpoch value");
                return false;
            }
            else if (a.RefreshToken == null)
            {
                logger.Info("Auto Logout service received RefreshToken null object");
                return false;
            }

            return true;
        }

        public void StartAutoLogoutTimer()
        {
            lock (_LockObject)
            {
                // Stopping first makes a restart count the 10-minute interval from now, and leaves
                // the timer stopped when no session is stored.
                _autoLogoutActTimer.Stop();
                if (SessionDataExist())
                {
                    _autoLogoutActTimer.Start();
                    State = AutoLogoutState.RUNNING;
                    logger.Info("Timer for Auto logout started");
                }
            }
        }
        public void StopAutoLogoutTimer()
        {
            lock (_LockObject)
            {
                if (SessionDataExist())
                {
                    _autoLogoutActTimer.Stop();
                    State = AutoLogoutState.NOT_STARTED;
                    logger.Info("Timer for Auto logout stoped");
                }
            }
        }

        /// <summary>
        /// Stores nothing unless the derived logout time is still in the future, so a stale session
        /// leaves the previous values in place; RefreshTokenExpiry keeps the exact local expiry
        /// while ScheduledLogoutTime holds the derived time.
        /// </summary>
        public AutoLogoutCheckResult saveSessionData(Session a)
        {
            lock (_LockObject)
            {
                if (sessionDataExist(a))
                {
                    DateTime sdpFixedDate = FixFixInvalidDate(a.RefreshTokenExpirationUtc.ToLocalTime());
                    // The derived time is compared, not the raw expiry: an expiry at 14:00 later
                    // today, checked at 10:00, gives 03:00 today, which has passed, so the result
                    // is SESION_TIME_IS_OUT.
                    if (sdpFixedDate >= DateTime.Now)
                    {
                        this.RefreshTokenExpiry = a.RefreshTokenExpirationUtc.ToLocalTime();
                        this.currRefreshToken = a.RefreshToken;
                        this.ScheduledLogoutTime = sdpFixedDate;
                        return AutoLogoutCheckResult.RUNNING;
                    }
                    else
                    {
                        return AutoLogoutCheckResult.SESION_TIME_IS_OUT;
                    }
                }
                else
                {
                    return AutoLogoutCheckResult.NO_SESION_DATA;
                }
            }
        }

        /// <summary>
        /// старт таймера
        /// </summary>
        public AutoLogoutCheckResult HandleExistingSession(Session a)
        {
            AutoLogoutCheckResult funcResult = saveSessionData(a);
            if (funcResult == AutoLogoutCheckResult.NO_SESION_DATA)
            {
                logger.Info("Auto Logout service received, existing from previous session, not valid Refresh Token");
            }
            else if (funcResult == AutoLogoutCheckResult.SESION_TIME_IS_OUT)
            {
                logger.Info("Auto Logout service received, existing from previous session Refresh Token, " +
                    "but have not enough time for Auto Logout action" +
                    $"UTC Refresh TokenExpire:{a.RefreshTokenExpirationUtc}, In Local Time: {a.RefreshTokenExpirationUtc.ToLocalTime()}," +
                    $"Passted Auto Logout Date: {FixFixInvalidDate(a.RefreshTokenExpirationUtc.ToLocalTime())}");
            }

            // Only a future logout time arms the timer; the other two results are only logged and
            // returned to the caller.
            if (funcResult == AutoLogoutCheckResult.RUNNING)
            {
                StartAutoLogoutTimer();
                logger.Info($"Autologout service received, existing from previous session, UTC Refresh Token Expire: {a.RefreshTokenExpirationUtc}, " +
                            $"In Local Time: {RefreshTokenExpiry}, Future Autologout Date: {ScheduledLogoutTime}");
            }
            return funcResult;
        }

        /// <summary>
        /// рестарт таймера
        /// </summary>
        public void HandleNewSession(Session a)
        {
            // Only NO_SESION_DATA returns here; on SESION_TIME_IS_OUT nothing new is stored, so
            // the log line and StartAutoLogoutTimer below work with any values kept from an
            // earlier session.
            if (saveSessionData(a) == AutoLogoutCheckResult.NO_SESION_DATA)
            {
                logger.Info("Autologout service received new not valid Refresh Token");
                return;
            }

            logger.Info($"new UTC Refresh Token Expire received: {a.RefreshTokenExpirationUtc}, " +
                       $"In Local Time: {RefreshTokenExpiry}, Future Autologout Date: {ScheduledLogoutTime}");

            StartAutoLogoutTimer();

        }

        /// <summary>
        /// Moves the local expiry back to 03:00 on its own day, or on the day before when the
        /// expiry is earlier than 03:00, so the result is never later than the expiry. Example:
        /// 14:20:05 on day D gives D at 03:00, and 02:30 on day D gives D-1 at 03:00. Milliseconds
        /// are not subtracted and stay in the result.
        /// </summary>
        private DateTime FixFixInvalidDate(DateTime sdpDateExpire)
        {
            int plusOne = 0;

            if (sdpDateExpire.Hour < AutoLogoutAfter_time.Hours)
            { plusOne = 1; };

            DateTime funcResult = sdpDateExpire -
                new System.TimeSpan(plusOne, sdpDateExpire.Hour, sdpDateExpire.Minute, sdpDateExpire.Second) + AutoLogoutAfter_time;

            return funcResult;
        }

        /// <summary>
        /// Проверяет наступило ли время Auto Logout act
        /// </summary>
        public void CheckLogoutDue()
        {
            // A zero or negative difference means the time has arrived. AutoLogoutAct clears the
            // stored data, after which StopAutoLogoutTimer would skip the stop, so the timer is
            // stopped directly here.
            if ((ScheduledLogoutTime - DateTime.Now).TotalMinutes <= 0 && State == AutoLogoutState.RUNNING)
            {
                AutoLogoutAct();
                _autoLogoutActTimer.Stop();
            }
        }


        /// <summary>
        /// сны старую доту по Auto Logout
        /// </summary>
        private void ClearOldSessionData()
        {
            RefreshTokenExpiry = DateTime.UnixEpoch;
            ScheduledLogoutTime = DateTime.UnixEpoch;
            currRefreshToken = null;
        }

        /// <summary>
        /// Вызывается по истечению рассчитанное время Auto Logout act
        /// </summary>
        private void AutoLogoutAct()
        {
            lock (_LockObject)
            {
                // A missing event source or current callback is skipped by the null-conditional
                // calls, but State still becomes ACTIVE and the data is still cleared.
                uiCallback_Callback()?.AutoLogoutAct();
                logger.Info("Auto Log Out occured at:" + DateTime.Now.ToString()
                                    + "Agent session expiration date is:" + ScheduledLogoutTime.ToString());
                State = AutoLogoutState.ACTIVE;
                // Resetting to UnixEpoch makes SessionDataExist false, so later start and stop
                // calls do nothing until a new session is saved.
                ClearOldSessionData();
            }
        }

        /// <summary>
        /// обработчик тикера, который запускается для вызова AutoLogoutAct
        /// </summary>
        private void RunAutologoutActTimer(object sender = null, System.Timers.ElapsedEventArgs e = null)
        {
            CheckLogoutDue();
        }
    }
}
