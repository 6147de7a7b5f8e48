namespace DorlaTor.Core.Osquery
{
    /// <summary>
    /// How an expected value is matched against an output row.
    /// </summary>
    public enum DpcOperator
    {
        Equals,
        Contains,
    }
}
