namespace DorlaTor.Core.Updater
{
    /// <summary>
    /// Result of an updater command; the process exits with its value. The fragments of the
    /// updater name the same results under several names, which are kept as aliases.
    /// </summary>
    public enum ErrorCode
    {
        Success = 0,
        Error = 1,
        /// <summary>The user refused the uninstall (the UI answered /CheckUninstallAllowed with 1).</summary>
        NotAllowed = 2,
        ElevationNeeded = 3,
        ElevationForced = 4,
        RestartNeeded = 5,
        ExtractionFailed = 6,
        ExecutionFailed = 7,
        UninstallFailed = 8,
        InstallationFailed = 9,
        UpdateFailed = 10,
        DiskSpaceRequired = 11,
        InvalidChecksum = 12,
        FileError = 13,
        Cancelled = 14,
        /// <summary>Done, with parts left for a reboot or skipped.</summary>
        Warning = 15,
        /// <summary>Not done because another install holds the lock; nothing was changed.</summary>
        SoftError = 16,

        Ok = Success,
        Successful = Success,
        /// <summary>Nothing to do.</summary>
        None = Success,
        Failed = Error,
        ERROR_GENERIC = Error,
        NotEnoughDiskSpace = DiskSpaceRequired
    }
}
