using System;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using RateLimiting;
using Timing;

namespace ConnectionThrottling
{
    /// <summary>
    /// Bounds how often automatic SDPv2 recovery issues <c>Connect</c> /
    /// <c>ConnectAuto</c>, no matter how many recovery paths fire.
    ///
    /// The throttle holds at most one <i>parked</i> reconnect. Inside the gate
    /// window further triggers replace the parked request rather than queueing
    /// more; once the window expires the parked reconnect is replayed.
    /// </summary>
    public sealed class ParkingThrottle : IDisposable
    {
        private static readonly Logger log = LogManager.GetLogger("sdpv2");

        private readonly TokenBucket budget;
        private readonly TimeProvider time;
        private readonly object sync = new();

        // Parked slot — at most one reconnect waits for its gate window.
        private string parkedReason;
        private Func<Task<bool>> parkedRunNow;
        private Func<string> parkedIdentityProvider;

        // Last seen connection, and when the allowance was last refilled for a
        // new one.
        private string lastConnectIdentity;
        private long? lastRefillTimestamp;

        private ITimer parkTimer;
        private bool disposed;

        /// <param name="budget">Injected budget; defaults to a private 3-per-5-min budget.</param>
        /// <param name="timeProvider">Optional clock; null uses the shared clock.</param>
        public ParkingThrottle(TokenBucket budget = null, TimeProvider timeProvider = null)
        {
            time = timeProvider ?? TickTimeProvider.Instance;
            this.budget = budget ?? new TokenBucket(timeProvider: time);
        }

        /// <summary>
        /// Requests an automatically triggered SDPv2 reconnect (<c>ConnectAuto</c>
        /// or <c>Connect</c>), replacing any previously parked reconnect. When no
        /// allowance is left the new request is parked and replayed once a slot
        /// frees.
        /// </summary>
        /// <param name="reason">Trigger (logging only).</param>
        /// <param name="runNow">
        /// The SDPv2 connect. When it returns <c>false</c> its allowance unit is
        /// returned; a thrown exception keeps the unit spent.
        /// </param>
        /// <param name="onReplay">
        /// The delegate used when a parked request is replayed (typically
        /// <c>ConnectAuto</c>). Defaults to <paramref name="runNow"/>.
        /// </param>
        /// <param name="connectIdentity">
        /// The ConnectionID the caller is about to connect on. A connection not
        /// seen before may refill an exhausted allowance, at most once per refill
        /// interval.
        /// </param>
        /// <returns>
        /// <c>true</c> iff <paramref name="runNow"/> actually ran and returned
        /// <c>true</c>. <c>false</c> when the request was parked, the throttle was
        /// disposed, or the attempt returned <c>false</c>.
        /// </returns>
        public async Task<bool> RunThrottled(
            string reason,
            Func<Task<bool>> runNow,
            Func<Task<bool>> onReplay = null,
            Func<string> connectIdentity = null)
        {
            if (runNow == null)
            {
                // A null runNow is rejected before any allowance is taken or any request is
                // parked.
                throw new ArgumentNullException(nameof(runNow));
            }

            // The identity delegate runs outside the lock, so a slow or throwing provider never
            // holds up other callers; a failure counts as no identity.
            var identity = RefreshConnectIdentity(connectIdentity);

            lock (sync)
            {
                if (disposed)
                {
                    log.Warn($"[SDPv2] Ignoring {reason}: throttle disposed");
                    return false;
                }

                // Refilling happens before TryTake, so a call on a new ConnectionID can succeed
                // even when the allowance was just exhausted.
                RefillForFreshConnection(identity, reason);

                if (!budget.TryTake())
                {
                    // Read inside the lock so the wait matches the allowance state that made
                    // TryTake fail.
                    var wait = budget.TimeUntilAllowance();
                    var replacing = parkedRunNow != null;

                    parkedReason = reason;
                    // The replay runs onReplay, not runNow, so a parked Connect can come back as
                    // ConnectAuto.
                    parkedRunNow = onReplay ?? runNow;
                    parkedIdentityProvider = connectIdentity;
                    // Each new parked request re-arms the single timer with the latest wait, so
                    // only one replay is ever pending.
                    ArmParkTimer(wait);

                    if (replacing)
                    {
                        log.Info($"[SDPv2] Still rate limited; {reason} replaces the parked request, " +
                                 $"replay in {wait.TotalSeconds:F0}s");
                    }
                    else
                    {
                        log.Warn($"[SDPv2] Rate limit reached; parking {reason} for replay in {wait.TotalSeconds:F0}s");
                    }

                    // A parked request returns false right away; the caller does not wait for the
                    // replay.
                    return false;
                }

                // A direct run supersedes any parked request, which is dropped and its timer
                // stopped so it is not replayed as well.
                ClearParkedLocked();
            }

            // The connect runs outside the lock, so a long connect never blocks other triggers or
            // the timer callback.
            return await RunAndSettle(runNow);
        }

        /// <summary>
        /// Drops the parked request, if any, so it is not replayed.
        /// </summary>
        public void DropParked(string reason)
        {
            lock (sync)
            {
                if (parkedRunNow == null)
                {
                    return;
                }

                log.Info($"[SDPv2] Dropping parked {parkedReason}: {reason}");
                ClearParkedLocked();
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                disposed = true;
                ClearParkedLocked();
                // Disposing the timer under the lock stops a later elapse; a callback already
                // running still sees disposed and returns.
                parkTimer?.Dispose();
                parkTimer = null;
            }
        }

        private void ArmParkTimer(TimeSpan wait)
        {
            // The timer is created lazily and then reused through Change, so at most one timer
            // exists per throttle.
            if (parkTimer == null)
            {
                parkTimer = time.CreateTimer(_ => OnParkTimerElapsed(), state: null,
                    dueTime: wait, period: Timeout.InfiniteTimeSpan);
            }
            else
            {
                parkTimer.Change(wait, Timeout.InfiniteTimeSpan);
            }
        }

        private void OnParkTimerElapsed()
        {
            string reason;
            Func<Task<bool>> run;
            Func<string> identityProvider;

            lock (sync)
            {
                // The parked request may have been dropped or superseded after the timer fired, so
                // the state is checked again under the lock.
                if (disposed || parkedRunNow == null)
                {
                    return;
                }

                if (!budget.TryTake())
                {
                    // Leave the request parked and check again when the next
                    // slot frees.
                    ArmParkTimer(budget.TimeUntilAllowance());
                    return;
                }

                reason = parkedReason;
                run = parkedRunNow;
                identityProvider = parkedIdentityProvider;
                // The parked fields are cleared before running, so a new trigger during the replay
                // parks fresh rather than reusing this one.
                ClearParkedLocked();
            }

            // Detached: the timer callback must not block the thread pool timer.
            _ = Task.Run(async () =>
            {
                lock (sync)
                {
                    // The unit taken for this replay is handed back when the throttle was disposed
                    // between the timer firing and this task starting.
                    if (disposed)
                    {
                        budget.ReturnToken();
                        return;
                    }
                }

                log.Info($"[SDPv2] Replaying parked {reason}");

                // The identity is read again at replay time because the connection may have
                // changed while the request was parked.
                var identity = RefreshConnectIdentity(identityProvider);
                if (identity != null)
                {
                    lock (sync)
                    {
                        // Only the last seen identity is updated here, with no refill, because
                        // this replay already holds a unit.
                        lastConnectIdentity = identity;
                    }
                }

                try
                {
                    // Exceptions are caught because nothing awaits this task; without the catch
                    // they would be unobserved.
                    await RunAndSettle(run);
                }
                catch (Exception ex)
                {
                    log.Warn(ex, $"[SDPv2] Replayed {reason} failed");
                }
            });
        }

        private static string RefreshConnectIdentity(Func<string> connectIdentity)
        {
            if (connectIdentity == null)
            {
                return null;
            }

            try
            {
                string identity = connectIdentity();
                // An empty string counts as no identity, so it never triggers a refill.
                return string.IsNullOrEmpty(identity) ? null : identity;
            }
            catch (Exception ex)
            {
                log.Warn(ex, "[SDPv2] Could not read the connect identity for the allowance check");
                return null;
            }
        }

        /// <summary>
        /// A newly observed ConnectionID may refill an exhausted allowance. After
        /// the first connection, the refill interval bounds the rate when many
        /// ConnectionIDs churn at once.
        /// </summary>
        private void RefillForFreshConnection(string identity, string reason)
        {
            if (identity == null || identity == lastConnectIdentity)
            {
                return;
            }

            // The first connection ever seen refills with no interval check; every later new
            // identity is bounded by the refill interval.
            bool firstConnection = lastConnectIdentity == null;
            lastConnectIdentity = identity;

            // When a slot is already available, the allowance is left untouched and the interval
            // is not used up.
            if (budget.TimeUntilAllowance() == TimeSpan.Zero)
            {
                return;
            }

            if (firstConnection)
            {
                budget.Refill();
                return;
            }

            if (lastRefillTimestamp.HasValue &&
                time.GetElapsedTime(lastRefillTimestamp.Value) < budget.GetRefillInterval())
            {
                log.Info($"[SDPv2] New connection for {reason}, but the allowance was already refilled " +
                         $"this interval; staying bounded");
                return;
            }

            // lastRefillTimestamp is set only here, so the first-connection refill does not count
            // against the interval.
            lastRefillTimestamp = time.GetTimestamp();
            budget.Refill();
            log.Info($"[SDPv2] New connection for {reason}; refilling the request allowance");
        }

        private void ClearParkedLocked()
        {
            parkedReason = null;
            parkedRunNow = null;
            parkedIdentityProvider = null;
            parkTimer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Runs the connect and returns the acquired allowance unit when the
        /// attempt reports <c>false</c>.
        /// </summary>
        private async Task<bool> RunAndSettle(Func<Task<bool>> runNow)
        {
            // A thrown exception skips ReturnToken, so a failing connect still uses up its unit.
            bool ran = await runNow();

            if (!ran)
            {
                budget.ReturnToken();
            }

            return ran;
        }
    }
}
