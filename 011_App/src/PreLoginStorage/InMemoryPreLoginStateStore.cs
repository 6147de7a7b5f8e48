using NLog;
using System;
using System.Linq;
using App.Sessions;

namespace PreLoginStorage
{
    /// <summary>
    /// Thread-safe in-memory storage for PreLogin VPN state
    /// Uses atomic operations to prevent race conditions
    /// </summary>
    public class InMemoryPreLoginStateStore
    {
        /// <summary>
        /// One lock guards both the saved state and the restoration flag, so they are always read
        /// and changed together.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly object _lock = new object();
        private SessionInfo _state;
        private bool _restorationInProgress;

        /// <summary>
        /// Callbacks invoked when a restore begins
        /// </summary>
        private event Action OnStateSaved;

        /// <summary>
        /// Subscribers run on each BeginRestore, not on SaveState, despite the event name.
        /// </summary>
        public void AddRestoreCallback(Action callback)
        {
            OnStateSaved += callback;
        }

        public void RemoveRestoreCallback(Action callback)
        {
            // The event add and remove are not under _lock; they rely on the event's own
            // thread-safe accessors.
            OnStateSaved -= callback;
        }

        public virtual void SaveState(SessionInfo state)
        {
            lock (_lock)
            {
                // Replaces any earlier state; saving null has the same effect on the state as
                // ClearState but leaves the restoration flag alone.
                _state = state;
                _logger.Info("[PreLogin] State saved in-memory");
            }
        }

        public virtual SessionInfo LoadState()
        {
            lock (_lock)
            {
                if (_state != null)
                {
                    _logger.Info("[PreLogin] State retrieved from memory");
                }
                // Returns the stored reference itself, so the lock does not cover later changes
                // made through it.
                return _state;
            }
        }

        public virtual void ClearState()
        {
            lock (_lock)
            {
                _state = null;
                // Clearing also ends any restore in progress, so the flag cannot outlive the
                // state.
                _restorationInProgress = false;
                _logger.Info("[PreLogin] State cleared from memory");
            }
        }

        /// <summary>
        /// Marks that restoration is in progress and notifies subscribers
        /// </summary>
        public virtual void BeginRestore()
        {
            lock (_lock)
            {
                _restorationInProgress = true;
                _logger.Info("[PreLogin] Restoration marked as in progress");
            }
            
            // Fire event OUTSIDE the lock to prevent deadlock
            OnStateSaved?.Invoke();
        }

        public virtual bool IsRestoreInProgress()
        {
            lock (_lock)
            {
                return _restorationInProgress;
            }
        }

        /// <summary>
        /// Clears the restoration flag
        /// </summary>
        public virtual void CompleteRestore()
        {
            lock (_lock)
            {
                _restorationInProgress = false;
                _logger.Info("[PreLogin] Restoration flag consumed");
            }
        }

        /// <summary>
        /// ATOMIC: Checks if restoration is in progress AND clears it in one operation.
        /// </summary>
        public virtual bool ConsumeRestorationFlagIfPresent()
        {
            lock (_lock)
            {
                // Check and clear under one lock, so when several callers race only one of them
                // gets true.
                if (_restorationInProgress)
                {
                    _restorationInProgress = false;
                    _logger.Info("[PreLogin] Restoration flag checked and consumed atomically");
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Thread-safe check whether the saved state is connected
        /// </summary>
        public virtual bool HasRestorableState()
        {
            lock (_lock)
            {
                // No saved state counts as not restorable.
                return _state?.GetIsConnected() ?? false;
            }
        }
    }
}
