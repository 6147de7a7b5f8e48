using System.Runtime.InteropServices;
using CompletionCallbacks;

namespace SwgInterop;

/// <summary>
/// The native SWG module's configuration interface as SwgAgent.SwgManager calls it: Register hands
/// the general profile and the log/event callback object, RefreshConfiguration refreshes the profile; both
/// report through the completion callback and read and write the handle. The native side's IID
/// is not in this source, so none is given here.
/// </summary>
[ComVisible(true)]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface SwgModule2
{
	void Register([In][MarshalAs(UnmanagedType.LPWStr)] string paramsJson, [In][MarshalAs(UnmanagedType.Interface)] object eventCallback, [In][Optional][MarshalAs(UnmanagedType.Interface)] ICompletionCallback statusCallback, [In][Out][Optional] ref nint operationHandle);

	void RefreshConfiguration([In][MarshalAs(UnmanagedType.LPWStr)] string paramsJson, [In][Optional][MarshalAs(UnmanagedType.Interface)] ICompletionCallback statusCallback, [In][Out][Optional] ref nint operationHandle);
}
