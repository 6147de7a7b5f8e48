namespace pm.api.constants
{
    /// <summary>
    /// Classifies a failed or aborted on-demand measurement.
    /// Per-run errors are also published as <see cref="EventIds.PM_MEASUREMENT_ERROR"/>.
    /// </summary>
    public enum PmMeasurementError
    {
        /// <summary>Library instance was not <c>ACTIVE</c>, e.g. <c>stop()</c> in flight.</summary>
        NotActive = 0,

        /// <summary>Measurement was cancelled via <c>evtCancel</c>.</summary>
        Cancelled = 1,

        /// <summary>Invalid data selection or paired-ping constraint (non-zero latency for both directions).</summary>
        InvalidParam = 2,

        /// <summary>Measurement failed; see inner exception or event details. Includes deferred per-run
        /// no-payload-response errors (which are not caught at the API boundary).</summary>
        Failed = 3
    }
}
