/*
 * Status codes for results, with success values and error values in separate numeric runs.
 */
namespace StatusCodes
{
	public enum StatusCode
	{
		SWG_S_OK = 0,
		SWG_S_CANCELLED = 1,
		SWG_S_PENDING = 2,
		/// <summary>
		/// Error values restart at 1. SWG_E_FAIL therefore equals SWG_S_CANCELLED, and
		/// SWG_E_INVALID_PARAMETER equals SWG_S_PENDING.
		/// </summary>
		SWG_E_FAIL = 1,
		SWG_E_INVALID_PARAMETER = 2,
		SWG_E_INVALID_PARAMETER_MIX = 3,
		SWG_E_ALREADY_INITIALIZED = 4,
		SWG_E_NOT_INITIALIZED = 5,
		SWG_E_NOT_IMPLEMENTED = 6,
		SWG_E_INVALID_CONFIG = 7,
		SWG_E_BAD_STATE = 8,
		SWG_E_STOP_FAILED = 9,
		SWG_E_PROXY_START_FAILED = 10,
		SWG_E_PROXY_INVALID_FLOW_ID = 11,
		SWG_E_PROXY_IO_ERROR = 12,
		SWG_E_MEMORY_BLOCK_TOO_SMALL = 13,
		SWG_E_NOT_FOUND = 14,
		SWG_E_NO_MORE_ENTRIES = 15
	}
}
