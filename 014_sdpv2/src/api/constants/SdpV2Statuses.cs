using System.Collections.Generic;

namespace sdpv2.api.constants
{
    /// <summary>
    /// Maps the native SDPv2 HRESULT codes onto the <see cref="SdpV2Status"/> enum
    /// exposed by the C# surface.
    /// </summary>
    /// <example>
    /// <code>
    /// SdpV2Status status = SdpV2Statuses.FromHResult(hresult);
    /// if (status == SdpV2Status.BadState) { /* channel state did not allow the call */ }
    /// </code>
    /// </example>
    public static class SdpV2Statuses
    {
        /// <summary>
        /// Lookup table from native HRESULT to managed status. Keys must be distinct: a duplicate
        /// key makes the collection initializer throw an ArgumentException during type
        /// initialization, so the class becomes unusable. Codes not listed here resolve to Unknown.
        /// </summary>
        private static readonly Dictionary<int, SdpV2Status> ByHResult = new Dictionary<int, SdpV2Status>
        {
            { HRESULT.SDPV2_S_OK, SdpV2Status.Ok },
            { HRESULT.SDPV2_S_CANCELLED, SdpV2Status.Cancelled },
            { HRESULT.SDPV2_S_PENDING, SdpV2Status.Pending },
            { HRESULT.SDPV2_E_FAIL, SdpV2Status.Fail },
            { HRESULT.SDPV2_E_INVALID_PARAMETER, SdpV2Status.InvalidParameter },
            { HRESULT.SDPV2_E_INVALID_PARAMETER_MIX, SdpV2Status.InvalidParameterMix },
            { HRESULT.SDPV2_E_ALREADY_INITIALIZED, SdpV2Status.AlreadyInitialized },
            { HRESULT.SDPV2_E_NOT_INITIALIZED, SdpV2Status.NotInitialized },
            { HRESULT.SDPV2_E_NOT_IMPLEMENTED, SdpV2Status.NotImplemented },
            { HRESULT.SDPV2_E_INVALID_CONFIG, SdpV2Status.InvalidConfig },
            { HRESULT.SDPV2_E_BAD_STATE, SdpV2Status.BadState },
            { HRESULT.SDPV2_E_STOP_FAILED, SdpV2Status.StopFailed },
            { HRESULT.SDPV2_E_MEMORY_BLOCK_TOO_SMALL, SdpV2Status.MemoryBlockTooSmall },
            { HRESULT.SDPV2_E_NOT_FOUND, SdpV2Status.NotFound },
            { HRESULT.SDPV2_E_NO_MORE_ENTRIES, SdpV2Status.NoMoreEntries },
            { HRESULT.SDPV2_E_NOT_SUPPORTED, SdpV2Status.NotSupported },
            { HRESULT.SDPV2_E_BUFFER_TOO_SMALL, SdpV2Status.BufferTooSmall },
            { HRESULT.SDPV2_E_BAD_DATA, SdpV2Status.BadData },
            { HRESULT.SDPV2_E_PARSING_FAILED, SdpV2Status.ParsingFailed },
            { HRESULT.SDPV2_E_FS_IO_ERROR, SdpV2Status.FsIoError },
            { HRESULT.SDPV2_E_SIZE_MISMATCH, SdpV2Status.SizeMismatch },
            { HRESULT.SDPV2_E_NO_DATA, SdpV2Status.NoData },
            { HRESULT.SDPV2_E_ALREADY_CONNECTED, SdpV2Status.AlreadyConnected },
        };

        /// <summary>
        /// Translates a native HRESULT into a managed status. Unrecognized codes fall back to
        /// <see cref="SdpV2Status.Unknown"/> so newer native libraries can introduce new codes
        /// without breaking the existing bridge.
        /// </summary>
        /// <param name="hresult">HRESULT value previously returned from the native library.</param>
        /// <example>
        /// <code>
        /// SdpV2Status status = SdpV2Statuses.FromHResult(HRESULT.SDPV2_E_INVALID_PARAMETER); // InvalidParameter
        /// </code>
        /// </example>
        public static SdpV2Status FromHResult(int hresult)
        {
            SdpV2Status status;
            // TryGetValue leaves status at its default when the key is missing, but the ternary
            // returns Unknown explicitly, so the result for a missing code does not depend on enum
            // ordering.
            return ByHResult.TryGetValue(hresult, out status) ? status : SdpV2Status.Unknown;
        }

        /// <summary>
        /// Indicates whether the supplied status counts as a successful outcome for callers that
        /// only care about success versus failure.
        /// </summary>
        /// <param name="status">Native status to evaluate.</param>
        /// <example>
        /// <code>
        /// SdpV2Status status = await api.ReconnectWithStatus(paramsJson);
        /// if (SdpV2Statuses.IsSuccess(status)) { /* work with the result */ }
        /// </code>
        /// </example>
        public static bool IsSuccess(SdpV2Status status)
        {
            // Cancelled and Pending count as success here. A caller that needs the operation to
            // have actually finished must compare against Ok itself.
            return status == SdpV2Status.Ok
                || status == SdpV2Status.Cancelled
                || status == SdpV2Status.Pending;
        }

        /// <summary>
        /// Returns true when the native library refused the call before attempting to dial
        /// because the channel was in a state that cannot accept a new attempt.
        /// </summary>
        /// <param name="status">Native status to evaluate.</param>
        /// <example>
        /// <code>
        /// if (SdpV2Statuses.IsRefusedBeforeDial(status)) { return; }
        /// </code>
        /// </example>
        public static bool IsRefusedBeforeDial(SdpV2Status status)
        {
            // Only these two statuses count as a refusal. AlreadyConnected is reported separately
            // and is not included here.
            return status == SdpV2Status.BadState
                || status == SdpV2Status.NotInitialized;
        }
    }
}
