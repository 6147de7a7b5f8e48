using System;
using System.Linq;
using System.Threading.Tasks;
using AutoLogout;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Sdp;
using IdleLogout;
using IdleTiming;
using SessionExpiry;
using UiCallbacks;
using Xunit;
using SessionChangeReason = System.ServiceProcess.SessionChangeReason;

namespace Tests.Agent.Subsystems
{
    /// <summary>
    /// The agent's sign-out timers, built as Startup2 registers them (AutoLogoutService as the
    /// ISessionTracker the idle monitor signs out through, both over the UI callback holder) and
    /// joined as ServiceHost2 joins them (the session-expiry scheduler armed and disarmed by the
    /// auto-logout). The UI end of the pipe is a recorder.
    /// </summary>
    public class SessionTimerTests : IDisposable
    {
        private readonly Recorder<ISvcToUiCallbacks> _ui;
        private readonly AutoLogoutService _autoLogout;
        private readonly SessionExpiryScheduler _expiry;

        public SessionTimerTests()
        {
            (ISvcToUiCallbacks ui, _ui) = Recorder<ISvcToUiCallbacks>.Create();
            var holder = new UiCallbackProxy(ui);
            _autoLogout = new AutoLogoutService(holder, Fakes.EventReporter());
            _expiry = new SessionExpiryScheduler(holder);
            _autoLogout.AddAutoLogoutArmed(_expiry.Arm);
            _autoLogout.AddAutoLogoutDisarmed(_expiry.Disarm);
        }

        public void Dispose()
        {
            _autoLogout.Dispose();
            _expiry.Dispose();
        }

        private object[][] SignOuts => _ui.Of(nameof(ISvcToUiCallbacks.AutoLogoutAct));

        private SessionExpiryThreshold[] Warnings => _ui.Of(nameof(ISvcToUiCallbacks.OnSessionExpiring))
            .Select(a => ((SessionExpiringNotification)a[0]).Threshold).ToArray();

        private static Session WithRefreshToken(DateTime refreshExpirationLocal) => new Session
        {
            RefreshToken = "refresh",
            RefreshTokenExpirationUtc = refreshExpirationLocal.ToUniversalTime(),
        };

        [Fact]
        public void RestoredSessionPastItsEndSignsOutAtOnceAndOneInsideItIsScheduledAtTheCutoffHour()
        {
            DateTime? armedAt = null;
            _autoLogout.AddAutoLogoutArmed((end, refreshless) => armedAt = end);

            Assert.Equal(AutoLogoutState.Success, _autoLogout.GetSessionState(WithRefreshToken(DateTime.Today.AddDays(3).AddHours(14.5))));
            Assert.Empty(SignOuts);
            // The refresh-token end moves back to 03:00 of its day, or of the day before when earlier.
            Assert.Equal(DateTime.Today.AddDays(3).AddHours(3), armedAt);
            _autoLogout.RegisterSession(WithRefreshToken(DateTime.Today.AddDays(3).AddHours(1.5)));
            Assert.Equal(DateTime.Today.AddDays(2).AddHours(3), armedAt);
            Assert.Empty(SignOuts);

            Assert.Equal(AutoLogoutState.SessionEndAlreadyPassed, _autoLogout.GetSessionState(WithRefreshToken(DateTime.Now.AddDays(-1))));
            Assert.Equal(new object[] { false }, Assert.Single(SignOuts));
        }

        [Fact]
        public async Task RefreshlessSessionIsSignedOutByTheTimerAMinuteBeforeItsTokensEnd()
        {
            var signedOut = new TaskCompletionSource();
            _ui.Answers[nameof(ISvcToUiCallbacks.AutoLogoutAct)] = _ => { signedOut.TrySetResult(); return null; };
            DateTime accessEndUtc = DateTime.UtcNow.AddSeconds(61);

            _autoLogout.RegisterSession(new Session { AccessTokenExpirationUtc = accessEndUtc });

            Assert.Empty(SignOuts);
            // The expiry scheduler was armed with the session end; for a session this short only
            // the last warning is due, the earlier ones count as already past.
            var warning = (SessionExpiringNotification)Assert.Single(_ui.Of(nameof(ISvcToUiCallbacks.OnSessionExpiring)))[0];
            Assert.Equal((SessionExpiryThreshold.Before30Minutes, accessEndUtc), (warning.Threshold, warning.SessionEndUtc));

            await signedOut.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(new object[] { false }, Assert.Single(SignOuts));
        }

        [Fact]
        public async Task IdleTimeReachingTheLimitSignsOutOnceAndUnlockRearmsIt()
        {
            var idleTime = new IdleTimeProvider();
            var idle = new IdleLogoutService(_autoLogout, idleTime);
            idle.SetRunning(true);
            idle.SetExitCode(15);

            idleTime.SetIdleTime(TimeSpan.FromMinutes(14));
            await idle.CheckNowAsync();
            Assert.Empty(SignOuts);

            idleTime.SetIdleTime(TimeSpan.FromMinutes(15));
            await idle.CheckNowAsync();
            await idle.CheckNowAsync();
            Assert.Equal(new object[] { true }, Assert.Single(SignOuts));

            idle.OnSessionChange(SessionChangeReason.SessionUnlock);
            await idle.CheckNowAsync();
            Assert.Equal(2, SignOuts.Length);
        }

        [Fact]
        public void ExpiryWarnsOnceForTheLatestThresholdCrossedAndNotForAnEndedSession()
        {
            DateTime end = DateTime.Now.AddHours(1.9);
            _expiry.Arm(end, false);
            _expiry.Arm(end, false);
            Assert.Equal(new[] { SessionExpiryThreshold.Before2Hours }, Warnings);

            _expiry.Suspend();
            _expiry.Arm(DateTime.Now.AddMinutes(20), false);
            Assert.Single(Warnings);
            _expiry.Resume();
            Assert.Equal(SessionExpiryThreshold.Before30Minutes, Warnings[1]);

            _expiry.Arm(DateTime.Now.AddMinutes(-1), false);
            Assert.Equal(2, Warnings.Length);
        }
    }
}
