namespace Zenrora.CrossSolution.Logging
{
    // Resolves the minimum log level the process should enforce at startup, factoring in the
    // "Extensive Trace" timed deadline: if the persisted deadline is future-dated, the deadline
    // value (TRACE) wins over the stored severity. After the deadline lapses, normal reading
    // applies.
    public static class LogLevelResolver
    {
        public const string ExtensiveTraceSeverity = "TRACE";

        public static string GetEffectiveStartupLevel(ILogLevelStore store)
        {
            var deadline = store.ReadExtensiveTraceUntilUtc();
            // A deadline exactly equal to now counts as lapsed; a null deadline always falls back
            // to the stored severity.
            if (deadline.HasValue && System.DateTime.UtcNow < deadline.Value)
                return ExtensiveTraceSeverity;
            return store.Read();
        }
    }
}
