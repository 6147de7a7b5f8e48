namespace ConnectivityProbes;

public partial interface IConnectivityProbe
{
    /// <summary>
    /// Outcome of loading and initializing the DPC library (ProbeHostAsync).
    /// </summary>
    enum DpcLoadResult
    {
        Success,
        ErrorApiAlreadyInitialized,
        ErrorFailedToLoadLibrary,
        ErrorDpcInitializeLibraryIsNull,
        ErrorDpcInitializeLibraryFailed,
        ErrorDpcInitializeLibraryExceptionThrown,
        ErrorInitCoreFailed,
    }
}
