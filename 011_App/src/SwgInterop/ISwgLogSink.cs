using System.Runtime.InteropServices;

namespace SwgInterop;

/// <summary>
/// The native SWG module's traffic callback, as SwgCallbacks.SwgCallbackHandler implements it:
/// one call per filtered request. The native side's IID is not in this source, so none is given
/// here.
/// </summary>
[ComVisible(true)]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface ISwgLogSink
{
    void OnTrafficEvent([MarshalAs(UnmanagedType.LPWStr)] string url, uint sourceIp, uint destinationIp, [MarshalAs(UnmanagedType.LPWStr)] string categories, [MarshalAs(UnmanagedType.LPWStr)] string policyName, [MarshalAs(UnmanagedType.LPWStr)] string ruleName, int threatType, int flags, [MarshalAs(UnmanagedType.LPWStr)] string additionalEventData);
}
