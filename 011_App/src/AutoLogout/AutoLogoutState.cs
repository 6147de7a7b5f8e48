namespace AutoLogout
{
    /// <summary>
    /// State of the auto sign-out timer and the outcome of scheduling a session on it.
    /// </summary>
    public enum AutoLogoutState
    {
        /// <summary>The session end can be scheduled; also the timer's state while nothing is armed.</summary>
        Success,

        /// <summary>The sign-out is scheduled and the timer is ticking.</summary>
        Armed,

        /// <summary>The session carries no usable end time.</summary>
        NoValidReferenceTime,

        /// <summary>The session end has already passed.</summary>
        SessionEndAlreadyPassed,
    }
}
