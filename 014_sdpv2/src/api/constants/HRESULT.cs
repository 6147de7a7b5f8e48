namespace sdpv2.api.constants
{
    /// <summary>
    /// HRESULT codes returned by the native SDPv2-API library, built like the Windows MAKE_HRESULT
    /// macro from a severity, the library's facility and a code. <see cref="SdpV2Statuses"/> maps
    /// them onto <see cref="SdpV2Status"/>.
    /// </summary>
    public static class HRESULT
    {
        private const int SEVERITY_BIT = 31;
        private const int FACILITY_BIT = 16;
        private const int SEVERITY_SUCCESS = 0;
        private const int SEVERITY_FAILURE = 1;

        public const int SDPV2_FACILITY = 843;

        public static readonly int SDPV2_S_OK = 0;
        public static readonly int SDPV2_S_CANCELLED = SDPV2_S_HRESULT(1);
        public static readonly int SDPV2_S_PENDING = SDPV2_S_HRESULT(2);
        public static readonly int SDPV2_E_FAIL = SDPV2_E_HRESULT(1);
        public static readonly int SDPV2_E_INVALID_PARAMETER = SDPV2_E_HRESULT(2);
        public static readonly int SDPV2_E_INVALID_PARAMETER_MIX = SDPV2_E_HRESULT(3);
        public static readonly int SDPV2_E_ALREADY_INITIALIZED = SDPV2_E_HRESULT(4);
        public static readonly int SDPV2_E_NOT_INITIALIZED = SDPV2_E_HRESULT(5);
        public static readonly int SDPV2_E_NOT_IMPLEMENTED = SDPV2_E_HRESULT(6);
        public static readonly int SDPV2_E_INVALID_CONFIG = SDPV2_E_HRESULT(7);
        public static readonly int SDPV2_E_BAD_STATE = SDPV2_E_HRESULT(8);
        public static readonly int SDPV2_E_STOP_FAILED = SDPV2_E_HRESULT(9);
        public static readonly int SDPV2_E_MEMORY_BLOCK_TOO_SMALL = SDPV2_E_HRESULT(10);
        public static readonly int SDPV2_E_NOT_FOUND = SDPV2_E_HRESULT(11);
        public static readonly int SDPV2_E_NO_MORE_ENTRIES = SDPV2_E_HRESULT(12);
        public static readonly int SDPV2_E_NOT_SUPPORTED = SDPV2_E_HRESULT(13);
        public static readonly int SDPV2_E_BUFFER_TOO_SMALL = SDPV2_E_HRESULT(14);
        public static readonly int SDPV2_E_BAD_DATA = SDPV2_E_HRESULT(15);
        public static readonly int SDPV2_E_PARSING_FAILED = SDPV2_E_HRESULT(16);
        public static readonly int SDPV2_E_FS_IO_ERROR = SDPV2_E_HRESULT(17);
        public static readonly int SDPV2_E_SIZE_MISMATCH = SDPV2_E_HRESULT(18);
        public static readonly int SDPV2_E_NO_DATA = SDPV2_E_HRESULT(19);
        public static readonly int SDPV2_E_ALREADY_CONNECTED = SDPV2_E_HRESULT(20);

        private static int MAKE_HRESULT(int severity, int facility, int code)
        {
            return (severity << SEVERITY_BIT) | (facility << FACILITY_BIT) | code;
        }

        public static int SDPV2_S_HRESULT(int code)
        {
            return MAKE_HRESULT(SEVERITY_SUCCESS, SDPV2_FACILITY, code);
        }

        public static int SDPV2_E_HRESULT(int code)
        {
            return MAKE_HRESULT(SEVERITY_FAILURE, SDPV2_FACILITY, code);
        }
    }
}
