namespace ChinaLocation
{
    /// <summary>
    /// Outcome of a China location check: the device is in China, is not, the check could not
    /// tell (Failed, the default), or it was not run (Skipped, e.g. without the China license).
    /// </summary>
    public enum ChinaLocationStatus
    {
        Failed,
        InChina,
        NotInChina,
        Skipped,
    }
}
