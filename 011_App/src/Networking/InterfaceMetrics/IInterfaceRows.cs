using NativeRouting;

namespace Networking.InterfaceMetrics;

/// <summary>
/// Reads and writes IP interface rows.
/// </summary>
public interface IInterfaceRows
{
    /// <summary>
    /// The row is passed by ref so the call can read it and fill it in place; the result is a uint
    /// status.
    /// </summary>
    uint GetInterfaceRow(ref IpHelperNative.MIB_IPINTERFACE_ROW row);

    uint SetInterfaceRow(ref IpHelperNative.MIB_IPINTERFACE_ROW row);
}
