namespace DorlaTor.Core.InterProcCommunication
{
    /// <summary>
    /// Why a connection attempt failed, as the service reports it to the client.
    /// </summary>
    public enum ConnectionAttemptErrorCode
    {
        Undefined,
        Unknown,
        Unexpected,
        InternalError,
        Cancelled,
        AlreadyConnected,
        ConnectionNotFound,
        ConnectionIsNotInList,
        NoVpnConfigFound,
        CannotLocateNetworkProperties,
        TapAdapterNotFound,
        SecLibLicenseFailure,
        ConcurrentConnectionRequestFailure,
    }
}
