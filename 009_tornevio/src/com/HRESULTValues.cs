namespace tornevio.com;

/// <summary>
/// Shared status constants. The values are built from unsigned literals, so they use the uint
/// constructor.
/// </summary>
public static class HRESULTValues
{
    /// <summary>
    /// Standard success result (0)
    /// </summary>
    public static readonly HRESULT S_OK = new(0);

    /// <summary>
    /// No such interface supported
    /// </summary>
    public static readonly HRESULT E_NOINTERFACE = new(0x80004002);

    /// <summary>
    /// Invalid pointer
    /// </summary>
    public static readonly HRESULT E_POINTER = new(0x80004003);

    /// <summary>
    /// Unspecified failure
    /// </summary>
    public static readonly HRESULT E_FAIL = new(0x80004005);

    /// <summary>
    /// Unexpected failure
    /// </summary>
    public static readonly HRESULT E_UNEXPECTED = new(0x8000FFFF);

    /// <summary>
    /// Not implemented (interface method not implemented)
    /// </summary>
    public static readonly HRESULT E_NOTIMPL = new(0x80004001);

    /// <summary>
    /// Out of memory
    /// </summary>
    public static readonly HRESULT E_OUTOFMEMORY = new(0x8007000E);

    /// <summary>
    /// Invalid argument
    /// </summary>
    public static readonly HRESULT E_INVALIDARG = new(0x80070057);

    /// <summary>
    /// General access denied error
    /// </summary>
    public static readonly HRESULT E_ACCESSDENIED = new(0x80070005);
}
