namespace EndpointDetectionStatuses
{
    /// <summary>
    /// Outcome of one China endpoint detection, stored with each cache entry; the same outcomes as
    /// ChinaLocation.ChinaLocationStatus.
    /// </summary>
    public enum EndpointDetectionStatus
    {
        Failed,
        InChina,
        NotInChina,
        Skipped,
    }
}
