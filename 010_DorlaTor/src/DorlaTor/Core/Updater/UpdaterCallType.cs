namespace DorlaTor.Core.Updater;

/// <summary>
/// The kind of operation the updater is performing.
/// </summary>
public enum UpdaterCallType
{
    /// <summary>
    /// Zero is the default for an unset value.
    /// </summary>
    Unknown = 0,
    Update,
    Install,
    Unzip,
    Uninstall,
    BeforeUninstall,
    BackupConfig,
    RestoreConfig
}
