using System.Runtime.InteropServices;

namespace pm.api.interfaces
{
    /// <summary>
    /// Receives the result of an on-demand latency measurement (see Proactive_Monitor_API.md "Object 7").
    /// Implemented by Library consumers; invoked on a library-owned thread.
    /// </summary>
    /// <remarks>
    /// The caller may release the string parameters as soon as the method returns.
    /// A payload that is never shared is not handed to this method (released
    /// immediately by the library; see Proactive_Monitor_API.md "Object 7").
    /// AddRef this object if the notification outlives the call.
    /// </remarks>
    [
        ComImport,
        ComVisible(true),
        Guid("504D6569-6E74-664D-6561-7343623A3A01"),
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown)
    ]
    public interface IPmMeasurementCallback
    {
        /// <summary>
        /// Delivers exactly one measurement outcome for the originating request.
        /// </summary>
        /// <param name="status">Start status (PM_S_OK) or a deferred criterion failure. Criterion failures reuse the
        /// evtCriteriaFailed publisher code (see "Object 8").</param>
        /// <param name="resultJson">"Object 8" result JSON (pm_latency_result_v1 schema).</param>
        void onMeasurementResult(
            [In, MarshalAs(UnmanagedType.I4)] int status,
            [In, MarshalAs(UnmanagedType.LPWStr)] string resultJson);
    }
}
