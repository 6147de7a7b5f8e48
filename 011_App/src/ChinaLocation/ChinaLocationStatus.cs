namespace ChinaLocation
{
    /// <summary>
    /// The verdict of a China location detection; only InChina and NotInChina are definitive.
    /// </summary>
    public enum ChinaLocationStatus
    {
        InChina,
        NotInChina,
        Skipped,
        Failed,
    }
}
