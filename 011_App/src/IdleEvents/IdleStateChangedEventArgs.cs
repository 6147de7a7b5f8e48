namespace IdleEvents
{
    using System;

    /// <summary>
    /// Event arguments for idle state changes.
    /// </summary>
    public class IdleStateChangedEventArgs : EventArgs
    {
        private bool _isIdle;
        private TimeSpan _idleDuration;
        private DateTime _idleSince;
        /// <summary>
        /// Has a setter, so a handler can overwrite the construction-time stamp.
        /// </summary>
        private DateTime _createdAt;

        /// <summary>
        /// Gets a value indicating whether the system is now idle.
        /// </summary>
        public bool IsIdle
        {
            get => _isIdle;
            set => _isIdle = value;
        }

        /// <summary>
        /// Gets the current idle time.
        /// </summary>
        public TimeSpan IdleDuration
        {
            get => _idleDuration;
            set => _idleDuration = value;
        }

        /// <summary>
        /// Gets the timestamp when the system became idle.
        /// </summary>
        public DateTime IdleSince
        {
            // On an Idle-to-Active event this carries the start of the idle period that just
            // ended.
            get => _idleSince;
            set => _idleSince = value;
        }

        /// <summary>
        /// Gets the timestamp of the state change.
        /// </summary>
        public DateTime CreatedAt
        {
            get => _createdAt;
            set => _createdAt = value;
        }

        public IdleStateChangedEventArgs()
        {
            // Stamped in local time when the object is created. Creation happens inside the
            // service lock, so this is the moment of the state change.
            _createdAt = DateTime.Now;
        }
    }
}
