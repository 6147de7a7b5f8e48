/*
 * Lists service result codes. Success codes start at 0, and error codes count up from 1.
 */
namespace ServiceResults {
    
    public enum ResultCode {
        SWG_S_OK = 0,
        SWG_S_CANCELLED,
        SWG_S_PENDING,       
        /// <summary>
        /// Numbering restarts here, so SWG_E_FAIL equals SWG_S_CANCELLED (1) and
        /// SWG_E_INVALID_PARAMETER equals SWG_S_PENDING (2). A numeric comparison cannot tell these
        /// apart, and SWG_E_NO_MORE_ENTRIES ends at 15.
        /// </summary>
        SWG_E_FAIL = 1,
        SWG_E_INVALID_PARAMETER,
        SWG_E_INVALID_PARAMETER_MIX,
        SWG_E_ALREADY_INITIALIZED,
        SWG_E_NOT_INITIALIZED,
        SWG_E_NOT_IMPLEMENTED,
        SWG_E_INVALID_CONFIG,
        SWG_E_BAD_STATE,
        SWG_E_STOP_FAILED,
        SWG_E_PROXY_START_FAILED,
        SWG_E_PROXY_INVALID_FLOW_ID,
        SWG_E_PROXY_IO_ERROR,
        SWG_E_MEMORY_BLOCK_TOO_SMALL,
        SWG_E_NOT_FOUND,
        SWG_E_NO_MORE_ENTRIES,
    }
}
