namespace DorlaTor.Core.InterProcCommunication
{
    /// <summary>
    /// Why a VPN connection attempt failed before the tunnel came up.
    /// </summary>
    public enum ConnectionAttemptErrorCode
    {
        /// <summary>An unexpected failure.</summary>
        InternalError,

        /// <summary>The network asked for has no connection configured.</summary>
        ConnectionIsNotInList,

        TapAdapterNotFound,

        SecLibLicenseFailure,

        /// <summary>Another connection request was already running.</summary>
        ConcurrentConnectionRequestFailure,
    }
}
