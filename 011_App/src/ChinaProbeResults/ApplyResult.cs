namespace ChinaProbeResults
{
    /// <summary>
    /// Verdict of one China probe pass (ChinaProbeClient), read by the public IP detector.
    /// </summary>
    public enum ApplyResult
    {
        InChina,
        NotInChina,
        Timeout,
        Unreachable,
        Inconclusive,
    }
}
