namespace StoragePaths
{
    /// <summary>
    /// The machine-wide snapshot of the Configuration Manager's GlobalConfig record
    /// (<see cref="StoragePaths2.GlobalConfigSnapshotPath"/>), kept for the tenant the device was
    /// enrolled in. Only the composition root names it; no current class reads or writes through
    /// it (the snapshot file itself is written by the configuration importer).
    /// </summary>
    public interface IGlobalConfigMachineSnapshotStore
    {
    }
}
