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
    InstallPending = 2
}
