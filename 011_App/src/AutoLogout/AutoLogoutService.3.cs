/*
 * Schedules a forced logout for 03:00 local time on the last such hour at or before the refresh
 * token's expiry, and triggers it from a ten-minute polling timer. Sessions arrive through
 * CheckSession for a restored session or OnRefreshTokenChanged for a new token. Both go through
 * UpdateSession, which validates the session, derives the logout time with CalcPassDate and stores
 * the expiry, token and logout date under _lockAutoLog. StartTimer and StopTimer act only once
 * that state is stored. On each tick CheckLogoutDue checks whether the logout date has passed
 * while TimerState is Start; if so it calls the UI callback, clears the stored state and stops the
 * timer.
 */
namespace AutoLogout;
using System;
using System.Timers;
using NLog;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Sdp;

public class AutoLogoutService
{
    private static Logger _logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Time of day for the logout, set to three hours in the constructor; CalcPassDate also uses
    /// its Hours as the cutoff for stepping back a day.
    /// </summary>
    private TimeSpan _autoLogOutTime;

    public AutoLogoutState TimerState;
    public DateTime RefreshTokenExpiryLocal;
    public DateTime AutoLogoutDate;
    /// <summary>
    /// Token from the last accepted session; null before any session and after a logout, which
    /// makes CheckRefreshTokenStat return false.
    /// </summary>
    private string ssRefreshAuthToken;
    /// <summary>
    /// Guards the stored session fields and TimerState in UpdateSession, StartTimer, StopTimer and
    /// AutoLogOutAct, because the Elapsed handler runs on a thread-pool thread.
    /// </summary>
    private readonly object _lockAutoLog;

    //the method check every 10 minutes 
    private System.Timers.Timer _checkAutoLogOutTimer;
    
    private readonly CallbackRef<ISvcToUiCallbacks> _callBackList;
    private CallbackRef<ISvcToUiCallbacks> CallBackList { get => _callBackList; }
    /// <summary>
    /// Null when the constructor got no callback reference, in which case the logout call in
    /// AutoLogOutAct is skipped.
    /// </summary>
    private ISvcToUiCallbacks UiCallBackList { get => CallBackList?.DefaultInvoker; }

    public AutoLogoutService(CallbackRef<ISvcToUiCallbacks> a) : base()
    {
        // UnixEpoch marks "no session stored"; CheckRefreshTokenStat and SessionCheck both test
        // for it.
        this.RefreshTokenExpiryLocal = DateTime.UnixEpoch;
        this.AutoLogoutDate = DateTime.UnixEpoch;
        this._lockAutoLog = new();

        this._callBackList = a;
        this._autoLogOutTime = new System.TimeSpan(3, 0, 0);
        // 600000 ms is ten minutes, so the logout can fire up to ten minutes after AutoLogoutDate.
        this._checkAutoLogOutTimer = new System.Timers.Timer(600000);
        this._checkAutoLogOutTimer.Elapsed += new ElapsedEventHandler(this.daICheckAutoLogOutEvent);
    }

    public int GetLevel() { return 3; }


    //check if "RefreshAuthToken" null
    private bool CheckRefreshTokenStat()
    {
        //RefreshTokenExpiryLocal = DateTime.UnixEpoch - check if the variable was change 
        if (this.RefreshTokenExpiryLocal == DateTime.UnixEpoch)
        {
            return false;
        }
        //the variable was change, now we check if its null
        if (this.ssRefreshAuthToken == null)
        {
            return false;
        }
        else 
        {
            return true;
        }
    }

    private bool SessionCheck(Session session) 
    {

        if (session == null)
        {
            _logger.Info("Auto Logout service received session null object");
            return false;
        }

        if (session.RefreshTokenExpirationUtc == DateTime.UnixEpoch)
        {
            _logger.Info("Auto Logout service received RefreshTokenExpiration UnixEpoch value");
            return false;
        }
        if (session.RefreshToken == null)
        {
            _logger.Info("Auto Logout service received RefreshToken null object");
            return false;
        }

        return true;
    }


    public void StartTimer()
    {
        lock (_lockAutoLog)
        {
            // Stopping first makes a restart reset the ten-minute interval; with no stored session
            // the timer stays stopped and TimerState keeps its old value.
            this._checkAutoLogOutTimer.Stop();
            if (CheckRefreshTokenStat() == true)
            {
                this._checkAutoLogOutTimer.Start();
                this.TimerState = AutoLogoutState.Start;
                _logger.Info("Timer for Auto logout started");
            }
        }
    }


    public void StopTimer()
    {
        lock (_lockAutoLog)
        {
            // With no stored session this leaves both the timer and TimerState as they are.
            if (CheckRefreshTokenStat() == true)
            {
                this._checkAutoLogOutTimer.Stop();
                this.TimerState = AutoLogoutState.Stop;
                _logger.Info("Timer for Auto logout stoped");
            }
        }
    }

    public SessionCheckResult UpdateSession(Session session)
    {
        lock (_lockAutoLog)
        {
            if (!SessionCheck(session))
            {
                return SessionCheckResult.NotValideRefreshToken;
            }

            DateTime passDate = CalcPassDate(session.RefreshTokenExpirationUtc.ToLocalTime());
            // A logout time already in the past leaves the previously stored values untouched.
            if (passDate >= DateTime.Now)
            {
                this.RefreshTokenExpiryLocal = session.RefreshTokenExpirationUtc.ToLocalTime();
                this.ssRefreshAuthToken = session.RefreshToken;
                this.AutoLogoutDate = passDate;
                return SessionCheckResult.GoodDateTime;
            }

            return SessionCheckResult.NotSufficientTime;
        }
    }

    public SessionCheckResult CheckSession(Session session)
    {
        // UpdateSession and StartTimer each take the lock separately, so another thread can run
        // between them.
        SessionCheckResult dCheckTimeToAutoLog = UpdateSession(session);

        switch (dCheckTimeToAutoLog)
        {
            case SessionCheckResult.NotValideRefreshToken:
                {
                    _logger.Info("Auto Logout service received, existing from previous session, not valid Refresh Token");
                    break;
                }
            case SessionCheckResult.NotSufficientTime:
                {
                    _logger.Info("Auto Logout service received, existing from previous session Refresh Token, but have not enough time for Auto Logout action" +
                                    $"UTC Refresh TokenExpire:{session.RefreshTokenExpirationUtc}, In Local Time: {session.RefreshTokenExpirationUtc.ToLocalTime()}," +
                                    $"Passted Auto Logout Date: {CalcPassDate(session.RefreshTokenExpirationUtc.ToLocalTime())}");
                    break;
                }
            case SessionCheckResult.GoodDateTime:
                {
                    this.StartTimer();
                    _logger.Info($"Autologout service received, existing from previous session, UTC Refresh Token Expire: {session.RefreshTokenExpirationUtc}, " +
                                    $"In Local Time: {this.RefreshTokenExpiryLocal}, Future Autologout Date: {this.AutoLogoutDate}");
                    break;
                }
        }

        return dCheckTimeToAutoLog;
    }


    public void OnRefreshTokenChanged(Session session)
    {
        // Only an invalid session returns here; on NotSufficientTime the timer is still restarted
        // using whatever an earlier update stored.
        if (this.UpdateSession(session) == SessionCheckResult.NotValideRefreshToken)
        {
            _logger.Info($"Autologout service received new not valid Refresh Token");
            return;
        }
        _logger.Info($"new UTC Refresh Token Expire received: {session.RefreshTokenExpirationUtc}, " +
                $"In Local Time: {this.RefreshTokenExpiryLocal}, Future Autologout Date: {this.AutoLogoutDate}");
        this.StartTimer();
    }

    //if user login occoured after Midnight the logOut need to be before Midnight
    private DateTime CalcPassDate(DateTime session) 
    {
        int iHoursDiffrent = 0;
        // The result is the latest 03:00 at or before the expiry: 14:30:20 gives 03:00 the same
        // day, while 01:15:00 is before 3, so one day plus the time of day is removed and 3 hours
        // added, giving 03:00 on the previous day.
        if (session.Hour < this._autoLogOutTime.Hours)
        {
            iHoursDiffrent = 1;
        }
        return session - new System.TimeSpan(iHoursDiffrent, session.Hour, session.Minute, session.Second) + this._autoLogOutTime;
    }

    //the method is for prepare to check logOUT
    private void PrepareForLogOut()
    {
        // Back to the unset markers, so StartTimer and StopTimer do nothing until UpdateSession
        // accepts a new session.
        this.RefreshTokenExpiryLocal = DateTime.UnixEpoch;
        this.AutoLogoutDate = DateTime.UnixEpoch;
        this.ssRefreshAuthToken = null;
    }

    /// <summary>
    /// Runs without the lock and compares AutoLogoutDate with the current time on each tick instead
    /// of counting ticks, so stopping and restarting the timer does not shift the logout; after a
    /// logout TimerState is CheckActive, so later ticks do nothing.
    /// </summary>
    public void CheckLogoutDue()
    {


        //why not the ssStart but remaining time? because we can be far from the midnigth and the service can  stoped
        if ((this.AutoLogoutDate - DateTime.Now).TotalMinutes <= 0 && this.TimerState == AutoLogoutState.Start)
        {
            this.AutoLogOutAct();
            // No further ticks happen until StartTimer runs with a newly stored session.
            this._checkAutoLogOutTimer.Stop();
        }
    }

    //the methed call AutoLogOut inside the client and clear all the Auto.Log Variables

    private void AutoLogOutAct()
    {
        lock (_lockAutoLog)
        {
            this.UiCallBackList?.AutoLogoutAct();//service check right away that the user is auto logout
            _logger.Info("Auto Log Out occured at:" +DateTime.Now.ToString()+"Agent session expiration date is:"+this.AutoLogoutDate.ToString());
            this.TimerState = AutoLogoutState.CheckActive;
            this.PrepareForLogOut();
        }
    }

    /// <summary>
    /// Elapsed handler wired in the constructor; it only forwards to CheckLogoutDue.
    /// </summary>
    private void daICheckAutoLogOutEvent(object sender, ElapsedEventArgs e)
    {
        this.CheckLogoutDue();
    }
}
