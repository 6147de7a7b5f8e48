/*
 * Schedules a forced logout at 03:00 local time before a session's refresh token expires, and also
 * carries out idle-timeout logouts. A session first passes through ValidateRefreshToken. Under
 * syncRoot, that method stores the expiry, the token and the computed logout date, but only when
 * that date is still ahead. HandleSession and UpdateSession then start a repeating ten-minute
 * timer, and each tick calls CheckAutoLogout. PerformAutoLogout runs once the logout date passes,
 * or at once for a restored session that is already too late; it notifies the UI through the
 * callback proxy, reports the event and clears the stored session. UnixEpoch in SessionExpiration
 * and AutoLogoutDate means no session is held.
 */
using System;
using NLog;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Sdp;

namespace AutoLogout
{
	public class AutoLogoutManager : LogoutServiceBase
	{
		private static NLog.Logger logger;

		/// <summary>
		/// Local time of day that logouts are aligned to; the constructor sets it to 03:00 and
		/// GetAutoLogoutDate reads it.
		/// </summary>
		private TimeSpan logoutTimeOfDay;

		/// <summary>
		/// StartTimer sets this to Started, StopTimer to Ready and PerformAutoLogout to Expired;
		/// CheckAutoLogout acts only while it is Started.
		/// </summary>
		public AutoLogoutState State;

		/// <summary>
		/// Refresh token expiry converted to local time; HasSession treats UnixEpoch as no session.
		/// </summary>
		public DateTime SessionExpiration;

		public DateTime AutoLogoutDate;

		/// <summary>
		/// Only tested for null by HasSession; its content is not read in this class.
		/// </summary>
		private string refreshToken;

		/// <summary>
		/// Guards the session fields, State and timer start/stop; Monitor locks are re-entrant, so
		/// OnIdleTimeout can call StopTimer while it already holds the lock.
		/// </summary>
		private readonly object syncRoot;

		private System.Timers.Timer timer;

		private readonly CallbackProxyBase<ISvcToUiCallbacks> callbackProxy;

		private readonly IEventReporter eventReporter;

		private CallbackProxyBase<ISvcToUiCallbacks> GetCallbackProxy()
		{
			return this.callbackProxy;
		}

		/// <summary>
		/// Yields null when the proxy is null, and callers use ?. so the UI callback is then
		/// skipped without error.
		/// </summary>
		private ISvcToUiCallbacks GetCallbacks()
		{
			return this.GetCallbackProxy()?.zVy2v12x3qF();
		}

		public AutoLogoutManager(CallbackProxyBase<ISvcToUiCallbacks> callbackProxy, IEventReporter eventReporter)
		{
			this.SessionExpiration = DateTime.UnixEpoch;
			this.AutoLogoutDate = DateTime.UnixEpoch;
			this.syncRoot = new object();
			this.callbackProxy = callbackProxy;
			this.logoutTimeOfDay = new TimeSpan(0, 3, 0, 0, 0);
			// 600000 ms is ten minutes; the timer is started only by StartTimer, once a session is
			// stored.
			this.timer = new System.Timers.Timer(600000.0);
			this.timer.Elapsed += this.OnTimerElapsed;
			this.eventReporter = eventReporter;
		}

		public int GetPriority()
		{
			return 3;
		}

		private bool HasSession()
		{
			return this.SessionExpiration != DateTime.UnixEpoch && this.refreshToken != null;
		}

		/// <summary>
		/// Rejects a null session, an expiry equal to UnixEpoch or a null token, and logs which
		/// check failed.
		/// </summary>
		private bool IsSessionValid(Session session)
		{
			if (session == null)
			{
				AutoLogoutManager.logger.Info("Auto Logout service received session null object");
				return false;
			}
			if (session.RefreshTokenExpirationUtc == DateTime.UnixEpoch)
			{
				AutoLogoutManager.logger.Info("Auto Logout service received RefreshTokenExpiration UnixEpoch value");
				return false;
			}
			if (session.RefreshToken == null)
			{
				AutoLogoutManager.logger.Info("Auto Logout service received RefreshToken null object");
				return false;
			}
			return true;
		}

		public void StartTimer()
		{
			lock (this.syncRoot)
			{
				// Stopping first resets the interval on restart and leaves the timer stopped when
				// no session is held.
				this.timer.Stop();
				if (this.HasSession())
				{
					this.timer.Start();
					this.State = AutoLogoutState.Started;
					AutoLogoutManager.logger.Info("Timer for Auto logout started");
				}
			}
		}

		public void StopTimer()
		{
			lock (this.syncRoot)
			{
				try
				{
					// With no stored session, the timer and State are left untouched, which is why
					// OnIdleTimeout calls this before ClearSession.
					if (this.HasSession())
					{
						this.timer.Stop();
						this.State = AutoLogoutState.Ready;
						AutoLogoutManager.logger.Info("Timer for Auto logout stoped");
					}
				}
				catch (Exception ex)
				{
					string text = "Timer Failure";
					this.eventReporter.U2S2TGXLWOp(DorlaTor.Core.EventReporter.ReportingEvent.BuildHMErrorMessage("hm_incidents_detections_auto_logout", text, ex.HResult.ToString(), ex.Message, ex.StackTrace));
					AutoLogoutManager.logger.Error(string.Format("Failure Reason: {0}, Error Code: {1}, Error Message: {2}, Call Stack: {3}", new object[]
					{
						text,
						ex.HResult.ToString(),
						ex.Message,
						ex.StackTrace
					}));
				}
			}
		}

		public AutoLogoutState ValidateRefreshToken(Session session)
		{
			AutoLogoutState result;
			lock (this.syncRoot)
			{
				if (this.IsSessionValid(session))
				{
					DateTime d = this.GetAutoLogoutDate(session.RefreshTokenExpirationUtc.ToLocalTime());
					// When even the 03:00 logout moment has passed, nothing is stored and the
					// previous session values remain.
					if (d >= DateTime.Now)
					{
						this.SessionExpiration = session.RefreshTokenExpirationUtc.ToLocalTime();
						this.refreshToken = session.RefreshToken;
						this.AutoLogoutDate = d;
						result = AutoLogoutState.Ready;
					}
					else
					{
						result = AutoLogoutState.Expired;
					}
				}
				else
				{
					result = AutoLogoutState.Invalid;
					string text = "Invalid Refresh Token";
					this.eventReporter.U2S2TGXLWOp(DorlaTor.Core.EventReporter.ReportingEvent.BuildHMErrorMessage("hm_incidents_detections_auto_logout", text, null, null, null));
					AutoLogoutManager.logger.Error(text);
				}
			}
			return result;
		}

		public AutoLogoutState HandleSession(Session session)
		{
			AutoLogoutState state = this.ValidateRefreshToken(session);
			if (state == AutoLogoutState.Invalid)
			{
				AutoLogoutManager.logger.Info("Auto Logout service received, existing from previous session, not valid Refresh Token");
			}
			else if (state == AutoLogoutState.Expired)
			{
				NLog.Logger logger = AutoLogoutManager.logger;
				logger.Info(string.Concat(new string[]
				{
					"Auto Logout service received, existing from previous session Refresh Token, but have not enough time for Auto Logout action, so logging out immediately",
					"UTC Refresh TokenExpire:",
					session.RefreshTokenExpirationUtc.ToString(),
					", In Local Time: ",
					session.RefreshTokenExpirationUtc.ToLocalTime().ToString(),
					",Passted Auto Logout Date: ",
					this.GetAutoLogoutDate(session.RefreshTokenExpirationUtc.ToLocalTime()).ToString()
				}));
				// A restored session whose logout moment has already passed is logged out
				// immediately instead of being scheduled.
				this.PerformAutoLogout();
			}
			else if (state == AutoLogoutState.Ready)
			{
				this.StartTimer();
				NLog.Logger logger2 = AutoLogoutManager.logger;
				logger2.Info(string.Concat(new string[]
				{
					"Autologout service received, existing from previous session, UTC Refresh Token Expire: ",
					session.RefreshTokenExpirationUtc.ToString(),
					", In Local Time: ",
					this.SessionExpiration.ToString(),
					", Future Autologout Date: ",
					this.AutoLogoutDate.ToString()
				}));
			}
			return state;
		}

		public void UpdateSession(Session session)
		{
			// Only Invalid stops here; an Expired result still reaches StartTimer, which restarts
			// only if an earlier session is still stored.
			if (this.ValidateRefreshToken(session) == AutoLogoutState.Invalid)
			{
				AutoLogoutManager.logger.Info("Autologout service received new not valid Refresh Token");
				return;
			}
			AutoLogoutManager.logger.Info(string.Concat(new string[]
			{
				"new UTC Refresh Token Expire received: ",
				session.RefreshTokenExpirationUtc.ToString(),
				", In Local Time: ",
				this.SessionExpiration.ToString(),
				", Future Autologout Date: ",
				this.AutoLogoutDate.ToString()
			}));
			this.StartTimer();
		}

		public void OnIdleTimeout(TimeSpan idleTime)
		{
			try
			{
				NLog.Logger logger = AutoLogoutManager.logger;
				logger.Info(string.Format("Triggering logout due to idle time: {0:F1} minutes", idleTime.TotalMinutes));
				lock (this.syncRoot)
				{
					// true marks an idle logout; PerformAutoLogout passes false.
					this.GetCallbacks()?.AutoLogoutAct(true);
					string text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
					NLog.Logger logger2 = AutoLogoutManager.logger;
					logger2.Info(string.Concat(new string[]
					{
						"Idle timeout logout triggered at: ",
						text,
						", ",
						string.Format("Idle duration: {0:F1} minutes", idleTime.TotalMinutes)
					}));
					this.eventReporter.U2S2TGXLWOp(DorlaTor.Core.EventReporter.ReportingEvent.BuildIdleAutoLogout(idleTime.TotalMinutes));
					// Must come before ClearSession, because StopTimer stops the timer only while
					// HasSession is true.
					this.StopTimer();
					this.ClearSession();
				}
			}
			catch (Exception ex)
			{
				string text2 = "Idle Logout Callback Failure";
				this.eventReporter.U2S2TGXLWOp(DorlaTor.Core.EventReporter.ReportingEvent.BuildHMErrorMessage("hm_incidents_detections_auto_logout", text2, ex.HResult.ToString(), ex.Message, ex.StackTrace));
				NLog.Logger logger3 = AutoLogoutManager.logger;
				logger3.Error(string.Format("Failure Reason: {0}, Error Code: {1}, Error Message: {2}, Call Stack: {3}", new object[]
				{
					text2,
					ex.HResult.ToString(),
					ex.Message,
					ex.StackTrace
				}));
			}
		}

		/// <summary>
		/// Takes expiration back to midnight (sub-second part kept), goes back one more day if the
		/// hour is before 03, then adds 03:00. For example, 14:20 gives 03:00 the same day, and
		/// 01:10 gives 03:00 the previous day.
		/// </summary>
		private DateTime GetAutoLogoutDate(DateTime expiration)
		{
			int num = 0;
			if (expiration.Hour < this.logoutTimeOfDay.Hours)
			{
				num = 1;
			}
			return expiration - new TimeSpan(num, expiration.Hour, expiration.Minute, expiration.Second) + this.logoutTimeOfDay;
		}

		private void ClearSession()
		{
			this.SessionExpiration = DateTime.UnixEpoch;
			this.AutoLogoutDate = DateTime.UnixEpoch;
			this.refreshToken = null;
		}

		public void CheckAutoLogout()
		{
			// Runs on every tick; fires once the logout date is reached while State is Started, so
			// ticks after PerformAutoLogout sets Expired do nothing.
			if ((this.AutoLogoutDate - DateTime.Now).TotalMinutes <= 0.0 && this.State == AutoLogoutState.Started)
			{
				this.PerformAutoLogout();
				this.timer.Stop();
			}
		}

		private void PerformAutoLogout()
		{
			try
			{
				lock (this.syncRoot)
				{
					this.GetCallbacks()?.AutoLogoutAct(false);
					string text = this.SessionExpiration.ToString("yyyy-MM-dd HH:mm:ss");
					string text2 = this.AutoLogoutDate.ToString("yyyy-MM-dd HH:mm:ss");
					// Whole days from now until the token expiry, truncated by TimeSpan.Days; for
					// example, 2 days 20 hours gives 2.
					double num = (this.SessionExpiration - DateTime.Now).Days;
					NLog.Logger logger = AutoLogoutManager.logger;
					logger.Info(string.Concat(new string[]
					{
						"Agent session expiration date is: ",
						text2,
						", ",
						"Refresh Token Expiration: ",
						text
					}));
					this.eventReporter.U2S2TGXLWOp(DorlaTor.Core.EventReporter.ReportingEvent.BuildWorkspaceAutoLogout(num));
					this.State = AutoLogoutState.Expired;
					this.ClearSession();
				}
			}
			catch (Exception ex)
			{
				string text3 = "Client Callback Failure";
				this.eventReporter.U2S2TGXLWOp(DorlaTor.Core.EventReporter.ReportingEvent.BuildHMErrorMessage("hm_incidents_detections_auto_logout", text3, ex.HResult.ToString(), ex.Message, ex.StackTrace));
				NLog.Logger logger2 = AutoLogoutManager.logger;
				logger2.Error(string.Format("Failure Reason: {0}, Error Code: {1}, Error Message: {2}, Call Stack: {3}", new object[]
				{
					text3,
					ex.HResult.ToString(),
					ex.Message,
					ex.StackTrace
				}));
			}
		}

		static AutoLogoutManager()
		{
			AutoLogoutManager.logger = LogManager.GetCurrentClassLogger();
		}

		/// <summary>
		/// System.Timers.Timer raises this on a thread-pool thread, so it can run alongside calls
		/// to the public methods.
		/// </summary>
		private void OnTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			this.CheckAutoLogout();
		}
	}
}
