namespace DorlaTor.Core.Updater;

/// <summary>
/// Tracks which downgrade step is currently in effect.
/// </summary>
public enum DowngradePhase
{
    /// <summary>
    /// Zero means no downgrade step has been recorded.
    /// </summary>
    Unknown = 0,

    /// <summary>
    /// The newly-installed version is pending uninstall.
    /// </summary>
    UninstallPending = 1,

    /// <summary>
    /// The older version is pending install.
    /// </summary>
    InstallPending = 2,

    BackupCompleted = 3,
    BackupFailed = 4,

    /// <summary>
    /// Waiting for the installer of the target version (or, when rebranding, of the new brand).
    /// </summary>
    AwaitingBinary = 5,
    DownloadFailed = 6,
    AwaitingReboot = 7,
    Reinstalling = 8,
    RollingBack = 9,
    RolledBack = 10,
    RollbackFailed = 11,

    None = Unknown
}
