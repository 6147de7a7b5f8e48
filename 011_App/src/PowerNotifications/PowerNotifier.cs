using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Native.Power;
using DorlaTor.Core.NamedPipesIpc;
using System;
using System.Threading.Tasks;

namespace PowerNotifications
{
    /// <summary>
    /// This class is subscribing as a service for client (UI) notifications for power state changes.
    /// The notification comes from the client, and called for any actions the service needs to take.
    ///
    /// Debounce logic: each standby transition bumps an event-generation counter. Before an
    /// event is raised, it waits (<see cref="DEBOUNCE_INTERVAL_IN_MS"/>) and only proceeds
    /// if no other transition arrived in the meantime.
    /// </summary>
    public class PowerNotifier : IPowerNotifications
    {
        private static readonly Logger LOGGER = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Both start and end events wait this long, and only the last transition within the window
        /// is raised.
        /// </summary>
        private const int DEBOUNCE_INTERVAL_IN_MS = 2000;

        /// <summary>
        /// Guards _isModernStandbyActive so a display-on notification cannot interleave with a
        /// standby start.
        /// </summary>
        private readonly object _eventGenerationLock = new object();
        private bool _isModernStandbyActive = false;

        private readonly IServerCallInvoker _clientHandler;
        /// <summary>
        /// Guards _eventGeneration; taken separately because the handlers resume after their delay
        /// outside _eventGenerationLock.
        /// </summary>
        private readonly object _debounceLock = new object();
        private int _eventGeneration;

        /// <summary>
        /// Event triggered when Modern Standby (ConnectedStandby/S0ix) starts.
        /// </summary>
        public event Action ModernStandByStarted;

        /// <summary>
        /// Event triggered when Modern Standby (ConnectedStandby/S0ix) ends.
        /// </summary>
        public event Action ModernStandByFinished;

        /// <summary>
        /// The class is receiving the dependency of <see cref="IServerCallInvoker"/>.
        /// The service is listening to new client calls, one of which are power notifications calls.
        /// </summary>
        /// <param name="clientHandler"></param>
        public PowerNotifier(IServerCallInvoker clientHandler)
        {
            this._clientHandler = clientHandler;
            _clientHandler.RegisterCallHandler(typeof(IPowerNotifications), this);

            PowerInformation.LogPowerCapabilities();
        }

        public Task NotifyModernStandByStarted(DateTime eventTime)
        {
            lock (_eventGenerationLock)
            {
                // Called without awaiting; the handler returns at its first await, so the lock is
                // not held during the debounce delay.
                OnModernStandByStartedInternal(eventTime);
                _isModernStandbyActive = true;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Handles display state change notifications from the client.
        /// Ends an active modern standby when the display turns on or dims.
        /// </summary>
        /// <param name="newState">The new display state.</param>
        public Task NotifyDisplayStatusChange(uint newState)
        {
            LOGGER.Info($"Display state notification: newState={newState}");
            lock (_eventGenerationLock)
            {
                var newDisplayStatus = newState.ToPowerDisplayState();
                switch (newDisplayStatus)
                {
                    case POWER_DISPLAY_STATE.POWER_DISPLAY_STATE_ON:
                    case POWER_DISPLAY_STATE.POWER_DISPLAY_STATE_DIMMED:
                        // Only a standby this class saw start can end, so repeated display-on
                        // notifications raise nothing.
                        if (_isModernStandbyActive)
                        {
                            _isModernStandbyActive = false;
                            OnModernStandByFinishedInternal();
                        }
                        break;
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Fires the modern standby started event after bumping the generation counter.
        /// </summary>
        protected virtual async void OnModernStandByStartedInternal(DateTime eventTime)
        {
            int callGeneration;
            // Claiming a new generation invalidates any start or end still waiting, so the latest
            // transition wins.
            lock (_debounceLock) { callGeneration = ++_eventGeneration; }
            LOGGER.Info($"OnModernStandByStartedInternal({eventTime.ToString("yyyy-MM-dd HH:mm:ss.ffff")}) called at {DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffff")} utc");
            // Counts the delay from the client's event time, e.g. an event sent 500 ms ago waits
            // 1500 ms; one older than 2000 ms fires at once.
            var remainingTime = (int)((DEBOUNCE_INTERVAL_IN_MS) - (DateTime.UtcNow - eventTime).TotalMilliseconds);
            if (remainingTime > 0)
            {
                await Task.Delay(remainingTime);
            }

            lock (_debounceLock)
            {
                // A newer transition during the wait changed the counter, so this stale event is
                // dropped.
                if (_eventGeneration == callGeneration)
                {
                    ModernStandByStarted?.Invoke();
                }
            }
        }

        /// <summary>
        /// Fires the modern standby finished event after bumping the generation counter.
        /// </summary>
        protected virtual async void OnModernStandByFinishedInternal()
        {
            int callGeneration;
            lock (_debounceLock) { callGeneration = ++_eventGeneration; }

            // Unlike the start event, the full interval is waited because no event time is
            // supplied.
            await Task.Delay(DEBOUNCE_INTERVAL_IN_MS);

            lock (_debounceLock)
            {
                if (_eventGeneration == callGeneration)
                {
                    ModernStandByFinished?.Invoke();
                }
            }
        }
    }
}
