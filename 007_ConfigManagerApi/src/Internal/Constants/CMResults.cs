/*
 * Builds the Config Manager's HRESULT values from severity, facility and code fields, tests values
 * for success, failure and facility, and maps known values to their names for log messages.
 */
namespace ConfigManagerApi.Internal.Constants;

public static class CMResults
{
    /// <summary>
    /// Sits in the 11-bit facility field that IS_CM_HR extracts with the 0x7FF mask.
    /// </summary>
    private const int CM_FACILITY = 426; //0x1AA
    private const int SEVERITY_SUCCESS = 0;
    private const int SEVERITY_FAILURE = 1;

    public const int CM_S_OK = 0;
    public static readonly int CM_S_CANCELLED   = CM_S_HRESULT(0x0001);
    public static readonly int CM_S_PENDING     = CM_S_HRESULT(0x0002);

    public static readonly int CM_E_FAIL                    = CM_E_HRESULT(0x0001);
    public static readonly int CM_E_INVALID_PARAMETER       = CM_E_HRESULT(0x0002);
    public static readonly int CM_E_INVALID_PARAMETER_MIX   = CM_E_HRESULT(0x0003);
    public static readonly int CM_E_ALREADY_INITIALIZED     = CM_E_HRESULT(0x0004);
    public static readonly int CM_E_NOT_INITIALIZED         = CM_E_HRESULT(0x0005);
    public static readonly int CM_E_NOT_IMPLEMENTED         = CM_E_HRESULT(0x0006);
    public static readonly int CM_E_NO_DATA                 = CM_E_HRESULT(0x0007);
    public static readonly int CM_E_BUFFER_TOO_SMALL        = CM_E_HRESULT(0x0008);
    public static readonly int CM_E_BAD_DATA                = CM_E_HRESULT(0x0009);

    /// <summary>
    /// Packs the standard HRESULT layout: severity in bit 31, facility from bit 16, code in the low
    /// 16 bits. For CM_E_BUFFER_TOO_SMALL, (1 &lt;&lt; 31) | (426 &lt;&lt; 16) | 8 gives
    /// 0x81AA0008. That is a negative int, which is the form COMException.HResult holds, so the
    /// helpers compare against it directly.
    /// </summary>
    private static int MAKE_HRESULT(int severity, int facility, int code)
    {
        return (severity << 31) | (facility << 16) | code;
    }

    public static int CM_S_HRESULT(int code) => MAKE_HRESULT(SEVERITY_SUCCESS, CM_FACILITY, code);
    public static int CM_E_HRESULT(int code) => MAKE_HRESULT(SEVERITY_FAILURE, CM_FACILITY, code);

    /// <summary>
    /// Checks if the HRESULT indicates success.
    /// </summary>
    public static bool CM_HR_SUCCESS(int hr) => ((hr >> 31) & 0x1) == 0;

    /// <summary>
    /// Checks if the HRESULT indicates failure.
    /// </summary>
    public static bool CM_HR_FAIL(int hr) => ((hr >> 31) & 0x1) == 1;

    /// <summary>
    /// Checks if the value is an HRESULT from the Config Manager facility.
    /// </summary>
    public static bool IS_CM_HR(int value) => ((value >> 16) & 0x7FF) == CM_FACILITY;

    /// <summary>
    /// Unknown values fall back to hex. For example, an unlisted failure code 10 prints as
    /// UNKNOWN_RESULT(0x81AA000A).
    /// </summary>
    public static string ToString(int result)
    {
        return _resultToString.TryGetValue(result, out string? name) ? name : $"UNKNOWN_RESULT(0x{result:X})";
    }

    /// <summary>
    /// Must stay below the code fields, because static initializers run in textual order. Placed
    /// above them, it would read the codes as 0, and the duplicate key would throw during type
    /// initialization. Any code added here must also differ from every existing key.
    /// </summary>
    private static readonly Dictionary<int, string> _resultToString = new()
    {
        {CM_S_OK,                   "CM_S_OK"},
        {CM_S_CANCELLED,            "CM_S_CANCELLED"},
        {CM_S_PENDING,              "CM_S_PENDING"},
        {CM_E_FAIL,                 "CM_E_FAIL"},
        {CM_E_INVALID_PARAMETER,    "CM_E_INVALID_PARAMETER"},
        {CM_E_INVALID_PARAMETER_MIX, "CM_E_INVALID_PARAMETER_MIX"},
        {CM_E_ALREADY_INITIALIZED,  "CM_E_ALREADY_INITIALIZED"},
        {CM_E_NOT_INITIALIZED,      "CM_E_NOT_INITIALIZED"},
        {CM_E_NOT_IMPLEMENTED,      "CM_E_NOT_IMPLEMENTED"},
        {CM_E_NO_DATA,              "CM_E_NO_DATA"},
        {CM_E_BUFFER_TOO_SMALL,     "CM_E_BUFFER_TOO_SMALL"},
        {CM_E_BAD_DATA,             "CM_E_BAD_DATA"}
    };
}
