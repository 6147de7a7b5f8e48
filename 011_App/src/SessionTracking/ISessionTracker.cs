/*
 * Declares session tracking: start and stop, elapsed ticks, a timeout and logout checking.
 */
using System;
using DorlaTor.Core.Sdp;
using ApplyResults;
using ApplyResult = global::AutoLogout.AutoLogoutState;

namespace SessionTracking
{
    public interface ISessionTracker
    {
        long GetElapsedTicks();
        void StartTracking();
        void StopTracking();
        void RegisterSession(Session session);
        void SetTimeout(TimeSpan timeout);
        void CheckLogout();
        /// <summary>
        /// ApplyResult is aliased to AutoLogout.AutoLogoutState, so that is the type returned here.
        /// </summary>
        ApplyResult GetSessionState(Session session);
    }
}
