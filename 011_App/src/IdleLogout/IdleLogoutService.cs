namespace IdleLogout
{
    using System;
    using System.Threading.Tasks;
    using IdleEvents;
    using SessionTracking;
    using NLog;
    using DorlaTor.Core.Ipc.Client;
    using WindowsServiceHost;
    using System.Timers;
    using System.ServiceProcess;

    /// <summary>
    /// Manages system idle time detection and triggers automatic logout
    /// when configured timeout is exceeded.
    /// - IPC-based idle detection from UI session
    /// - Timer polling every 5 seconds
    /// - System session and power event handling (Unlock, Logon, Resume)
    /// - Thread-safe with lock protection
    /// </summary>
    public class IdleLogoutService : IWindowsServiceHost, IDisposable
    {
        #region Private Fields

        /// <summary>
        /// Must not be null: TriggerLogout dereferences it, and the resulting exception is only
        /// logged.
        /// </summary>
        private readonly ISessionTracker _sessionTracker;
        /// <summary>
        /// Every check calls it; its exceptions are turned into zero idle time in GetIdleTimeAsync.
        /// </summary>
        private readonly IIdleTimeProvider _idleTimeProvider;
        private readonly object _syncRoot = new();
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private bool _isRunning;
        /// <summary>
        /// Stored as minutes and converted through _IdleTimeout on every check, so a change applies
        /// from the next tick.
        /// </summary>
        private int _idleTimeoutMinutes;
        private bool _isIdle;
        private DateTime _idleSince;
        private System.Timers.Timer _timer;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets a value indicating whether idle monitoring is enabled.
        /// </summary>
        public bool IsRunning()
        {
            return _isRunning;
        }

        /// <summary>
        /// Sets a value indicating whether idle monitoring is enabled.
        /// </summary>
        public void SetRunning(bool value)
        {
            _isRunning = value;
        }

        /// <summary>
        /// Gets the maximum idle time in minutes.
        /// </summary>
        public int GetExitCode()
        {
            return _idleTimeoutMinutes;
        }

        /// <summary>
        /// Sets the maximum idle time in minutes.
        /// </summary>
        public void SetExitCode(int value)
        {
            _idleTimeoutMinutes = value;
        }

        /// <summary>
        /// Gets the maximum idle time as a TimeSpan.
        /// </summary>
        private TimeSpan _IdleTimeout => TimeSpan.FromMinutes(GetExitCode());

        /// <summary>
        /// Gets the current detected system idle time (synchronous wrapper for backward compatibility).
        /// </summary>
        public TimeSpan GetPollInterval()
        {
            try
            {
                // Blocks the calling thread until the IPC call completes. Errors give zero, the
                // same as "not idle".
                return GetIdleTimeAsync().GetAwaiter().GetResult();
            }
            catch
            {
                return TimeSpan.Zero;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the system is currently considered idle.
        /// Thread-safe with proper synchronization.
        /// </summary>
        public bool CanHandlePowerEvents()
        {
            lock (_syncRoot)
            {
                return _isIdle;
            }
        }

        #endregion

        #region Public Events

        /// <summary>
        /// Occurs when the system idle state changes.
        /// </summary>
        private event EventHandler<IdleStateChangedEventArgs> _IdleStateChanged;

        /// <summary>
        /// Adds a callback for idle state changes.
        /// </summary>
        public void AddPowerListener(EventHandler<IdleStateChangedEventArgs> handler)
        {
            _IdleStateChanged += handler;
        }

        /// <summary>
        /// Removes a callback for idle state changes.
        /// </summary>
        public void RemovePowerListener(EventHandler<IdleStateChangedEventArgs> handler)
        {
            _IdleStateChanged -= handler;
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the IdleLogoutService class.
        /// </summary>
        /// <param name="sessionTracker">Tracker that handles the session timeout.</param>
        /// <param name="idleProvider">Provider for retrieving idle time from UI.</param>
        public IdleLogoutService(
            ISessionTracker sessionTracker,
            IIdleTimeProvider idleProvider)
        {
            _sessionTracker = sessionTracker;
            _idleTimeProvider = idleProvider;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Starts idle monitoring with the configured timeout.
        /// Timer-driven monitoring only.
        /// </summary>
        /// <returns>A task that completes when the monitor has started.</returns>
        public async Task StartAsync()
        {
            // Does nothing unless SetRunning(true) was called first. No timer is created in that
            // case.
            if (!IsRunning())
            {
                return;
            }

            lock (_syncRoot)
            {
                // Replaces any existing timer so that a repeated start does not leave two timers
                // polling at once.
                _timer?.Stop();
                _timer?.Dispose();

                // Create timer for periodic monitoring
                _timer = new System.Timers.Timer(5000); // 5 seconds
                // Elapsed runs on a thread-pool thread, so checks can overlap when the IPC call is
                // slower than the interval. The lock keeps the state transition consistent.
                _timer.Elapsed += OnTimerElapsed;
                _timer.Start();
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// Stops idle monitoring and disposes resources.
        /// </summary>
        /// <returns>A task that completes when monitoring has stopped.</returns>
        public async Task StopAsync()
        {
            lock (_syncRoot)
            {
                _timer?.Stop();
                _timer?.Dispose();
                _timer = null;
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// Handles power management events (resume/power status change).
        /// </summary>
        /// <param name="status">Power event status.</param>
        public void OnPowerEvent(PowerBroadcastStatus status)
        {
            if (status == PowerBroadcastStatus.ResumeAutomatic ||
                status == PowerBroadcastStatus.ResumeSuspend ||
                status == PowerBroadcastStatus.ResumeCritical ||
                status == PowerBroadcastStatus.PowerStatusChange)
            {
                // Resume and power status changes are treated like user activity. Clearing the
                // flag allows a fresh Idle transition after the machine wakes.
                HandlePreShutdown();
            }
        }

        /// <summary>
        /// Handles session change events (unlock/logon).
        /// Resets the idle state on user activity.
        /// </summary>
        /// <param name="reason">Session change reason.</param>
        public void OnSessionChange(SessionChangeReason reason)
        {
            if (reason == SessionChangeReason.SessionUnlock ||
                reason == SessionChangeReason.SessionLogon)
            {
                // Unlock and logon reset the flag, so a session that logged out can be logged out
                // again after the next idle period.
                HandlePreShutdown();
            }
        }

        /// <summary>
        /// Runs an idle check immediately.
        /// </summary>
        public async Task CheckNowAsync()
        {
            await CheckIdleStateAsync();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Monitoring timer elapsed event - triggers idle state update.
        /// </summary>
        private async void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Because this is async void, an exception escaping CheckIdleStateAsync would not be
            // observed by the timer. GetIdleTimeAsync and TriggerLogout catch their own errors.
            await CheckIdleStateAsync();
        }

        public void HandlePreShutdown()
        {
            lock (_syncRoot)
            {
                // Clears only the idle flag. The next check then reports Idle again and logs out
                // again if the reported idle time is still over the timeout.
                _isIdle = false;
            }
        }

        /// <summary>
        /// Triggers the logout via the session tracker.
        /// </summary>
        /// <param name="idleTime">The idle time that triggered the logout.</param>
        private void TriggerLogout(TimeSpan idleTime)
        {
            try
            {
                _sessionTracker.SetTimeout(idleTime);
            }
            catch (Exception ex)
            {
                // A failure is only logged and the idle state stays true, so no retry happens
                // until the state is reset.
                Logger.Error(ex, "Failed to trigger idle logout");
            }
        }

        /// <summary>
        /// Gets the current idle time via IPC from the UI.
        /// </summary>
        protected virtual async Task<TimeSpan> GetIdleTimeAsync()
        {
            try
            {
                TimeSpan idleTime = await _idleTimeProvider.GetCurrentIdleTimeAsync();
                return idleTime;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to get idle time from UI");
                return TimeSpan.Zero;
            }
        }

        /// <summary>
        /// Updates idle state and triggers logout if needed.
        /// </summary>
        private async Task CheckIdleStateAsync()
        {
            // Checks the flag on every tick, so clearing it stops the checks even while the timer
            // keeps running.
            if (!IsRunning())
                return;

            // A failed IPC read returns zero, which counts as activity. If the state was idle,
            // this flips it back to active and raises the event.
            var currentIdleTime = await GetIdleTimeAsync();
            bool stateChanged = false;
            IdleStateChangedEventArgs eventArgs = null;

            lock (_syncRoot)
            {
                // Reaching the timeout, not only exceeding it, counts as idle. A timeout of zero
                // minutes makes every check idle, so logout fires on the first check after each
                // reset.
                if (currentIdleTime >= _IdleTimeout)
                {
                    // Only the Active-to-Idle transition raises the event and triggers logout.
                    // Later checks that still exceed the timeout do nothing until the state is
                    // reset.
                    if (!_isIdle)
                    {
                        // Transition to Idle
                        _isIdle = true;
                        // Back-dates the start of idleness from the reported idle time. For
                        // example, 16 minutes idle at 10:30 gives an IdleSince of 10:14.
                        _idleSince = DateTime.Now - currentIdleTime;
                        stateChanged = true;
                        eventArgs = new IdleStateChangedEventArgs
                        {
                            IsIdle = true,
                            IdleDuration = currentIdleTime,
                            IdleSince = _idleSince
                        };
                    }
                }
                else
                {
                    if (_isIdle)
                    {
                        // Transition to Active
                        _isIdle = false;
                        stateChanged = true;
                        eventArgs = new IdleStateChangedEventArgs
                        {
                            IsIdle = false,
                            IdleDuration = currentIdleTime,
                            IdleSince = _idleSince
                        };
                    }
                }
            }

            // The event and the logout run outside the lock, so a handler that calls back into
            // this service cannot deadlock on _syncRoot.
            if (stateChanged && eventArgs != null)
            {
                _IdleStateChanged?.Invoke(this, eventArgs);

                // If transitioned to idle, trigger logout
                if (eventArgs.IsIdle)
                {
                    // Receives the measured idle time, which can be longer than the configured
                    // timeout by up to one poll interval plus the IPC delay.
                    TriggerLogout(currentIdleTime);
                }
            }
        }

        #endregion

        #region Disposal

        public void Dispose()
        {
            // Disposes without taking the lock or setting the field to null, unlike StopAsync.
            _timer?.Dispose();
        }

        #endregion
    }
}
