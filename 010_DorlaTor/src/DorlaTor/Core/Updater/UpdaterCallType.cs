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
    RestoreConfig,
    Cleanup,
    MigrationAppFilesCreate,

    // Names the copies of the agent service and the updater use for the values above.
    None = Unknown,
    Upgrade = Update,
    Upgrader = Update,
    AutoUpdate = Update,
    AppProcess = Update,
    Installer = Install,
    Repair = Install,
    Unpack = Unzip,
    UpdaterCallTypeInstall = Install,
    UpdaterCallTypeUnzip = Unzip,
    UpdaterCallTypeUninstall = Uninstall,
    UpdaterCallTypeBeforeUninstall = BeforeUninstall,
    UpdaterCallTypeBackupConfig = BackupConfig,
    UpdaterCallTypeRestoreConfig = RestoreConfig,
    // The call-type dispatch of the updater's core (Updater/CallTypeDispatch.cs)
    // names the seven values in their order under these names.
    HotfixInstaller = Unzip,
    ConfigData = Uninstall,
    ChangeBrowserSettings = BeforeUninstall,
    CleanInstall = BackupConfig,
    Rebrand = RestoreConfig
}
