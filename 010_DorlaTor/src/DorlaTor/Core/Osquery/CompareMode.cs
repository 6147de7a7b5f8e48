namespace DorlaTor.Core.Osquery
{
    /// <summary>
    /// How a query's output rows are matched against its expected results.
    /// </summary>
    public enum CompareMode
    {
        /// <summary>Any row may match an expected value.</summary>
        AnyRes,

        /// <summary>The expected value at index n needs at least n + 1 output rows.</summary>
        SameResByIndex,
    }
}
