namespace SwgErrors
{
    /// <summary>
    /// The HRESULTs the SWG libraries (swglib.dll, firefly.dll) and their callbacks exchange. The
    /// libraries' own error facility is not in this source, so the Windows codes of the same
    /// meaning stand for them.
    /// </summary>
    public static class SwgHResults
    {
        public const int SWG_S_OK = 0;

        /// <summary>E_NOT_SUFFICIENT_BUFFER: the size that is needed comes back by reference.</summary>
        public const int SWG_E_BUFFER_TOO_SMALL = unchecked((int)0x8007007A);

        /// <summary>E_INVALIDARG: a JSON payload that does not parse.</summary>
        public const int SWG_E_PARSING_FAILED = unchecked((int)0x80070057);

        public static int GetSwgSuccess() => SWG_S_OK;

        public static string GetErrorName(int hResult)
        {
            return hResult switch
            {
                SWG_S_OK => nameof(SWG_S_OK),
                SWG_E_BUFFER_TOO_SMALL => nameof(SWG_E_BUFFER_TOO_SMALL),
                SWG_E_PARSING_FAILED => nameof(SWG_E_PARSING_FAILED),
                _ => $"0x{hResult:X8}"
            };
        }
    }
}
