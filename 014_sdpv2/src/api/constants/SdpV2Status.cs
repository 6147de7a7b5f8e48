namespace sdpv2.api.constants
{
    /// <summary>
    /// Operation status reported by the native SDPv2-API library. Use
    /// <see cref="SdpV2Statuses.FromHResult"/> to translate a raw HRESULT from a native
    /// call site into this enum.
    /// </summary>
    public enum SdpV2Status
    {
        /// <summary>
        /// HRESULT not recognized by the bridge. Indicates the native library emitted a code
        /// this build of the wrapper does not know about yet.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Operation succeeded (<c>SDPV2_S_OK</c>).
        /// </summary>
        Ok = 1,

        /// <summary>
        /// Operation was completed but cancelled (<c>SDPV2_S_CANCELLED</c>).
        /// </summary>
        Cancelled = 2,

        /// <summary>
        /// Operation succeeded but is still in progress and not yet completed
        /// (<c>SDPV2_S_PENDING</c>).
        /// </summary>
        Pending = 3,

        /// <summary>
        /// Operation resulted in an unspecified error (<c>SDPV2_E_FAIL</c>).
        /// </summary>
        Fail = 4,

        /// <summary>
        /// Input parameter was not a valid parameter (<c>SDPV2_E_INVALID_PARAMETER</c>).
        /// </summary>
        InvalidParameter = 5,

        /// <summary>
        /// Input parameter combination was not valid (<c>SDPV2_E_INVALID_PARAMETER_MIX</c>).
        /// </summary>
        InvalidParameterMix = 6,

        /// <summary>
        /// Operation was not performed because the library object was already loaded
        /// (<c>SDPV2_E_ALREADY_INITIALIZED</c>).
        /// </summary>
        AlreadyInitialized = 7,

        /// <summary>
        /// Operation was not performed because the wrapper object has not been loaded
        /// yet (<c>SDPV2_E_NOT_INITIALIZED</c>).
        /// </summary>
        NotInitialized = 8,

        /// <summary>
        /// Operation did not perform because the constructor has not been implemented or
        /// was explicitly removed (<c>SDPV2_E_NOT_IMPLEMENTED</c>).
        /// </summary>
        NotImplemented = 9,

        /// <summary>
        /// BundleBuilder Operation did not perform because the configuration string is
        /// empty (<c>SDPV2_E_INVALID_CONFIG</c>).
        /// </summary>
        InvalidConfig = 10,

        /// <summary>
        /// The instance of the object is in an invalid state for the requested operation
        /// (e.g. trying to connect an already connected channel,
        /// <c>SDPV2_E_BAD_STATE</c>).
        /// </summary>
        BadState = 11,

        /// <summary>
        /// Stop method failed (<c>SDPV2_E_STOP_FAILED</c>).
        /// </summary>
        StopFailed = 12,

        /// <summary>
        /// Memory block allocated by the caller is too small (<c>SDPV2_E_MEMORY_BLOCK_TOO_SMALL</c>).
        /// </summary>
        MemoryBlockTooSmall = 13,

        /// <summary>
        /// Element not found (<c>SDPV2_E_NOT_FOUND</c>).
        /// </summary>
        NotFound = 14,

        /// <summary>
        /// Cannot go through all the elements (<c>SDPV2_E_NO_MORE_ENTRIES</c>).
        /// </summary>
        NoMoreEntries = 15,

        /// <summary>
        /// Operation is not supported (<c>SDPV2_E_NOT_SUPPORTED</c>).
        /// </summary>
        NotSupported = 16,

        /// <summary>
        /// The buffer that is filled with the requested data is too small.
        /// (<c>SDPV2_E_BUFFER_TOO_SMALL</c>).
        /// </summary>
        BufferTooSmall = 17,

        /// <summary>
        /// Operation is not performed because the data is invalid/corrupt
        /// (<c>SDPV2_E_BAD_DATA</c>).
        /// </summary>
        BadData = 18,

        /// <summary>
        /// Operation was not performed because parsing of the provided data was
        /// unsuccessful (<c>SDPV2_E_PARSING_FAILED</c>).
        /// </summary>
        ParsingFailed = 19,

        /// <summary>
        /// Filesystem related error (<c>SDPV2_E_FS_IO_ERROR</c>).
        /// </summary>
        FsIoError = 20,

        /// <summary>
        /// Operation could not be performed because the requested amount of bytes does
        /// not match the read amount (<c>SDPV2_E_SIZE_MISMATCH</c>).
        /// </summary>
        SizeMismatch = 21,

        /// <summary>
        /// Operation could not be performed because the requested information is not
        /// available at the time of the request (<c>SDPV2_E_NO_DATA</c>).
        /// </summary>
        NoData = 22,

        /// <summary>
        /// The library is refusing an additional connection attempt because its internal
        /// state is unsuitable (for example, when Reconnect is called from an unexpected
        /// state). Callers may treat this as a benign refusal rather than a true failure
        /// in some flows (<c>SDPV2_E_ALREADY_CONNECTED</c>).
        /// </summary>
        AlreadyConnected = 23,
    }
}
