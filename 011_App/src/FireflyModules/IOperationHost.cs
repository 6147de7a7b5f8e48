/*
 * Declares a COM interface, bound by its GUID and IUnknown layout, with five methods of one shape:
 * a UTF-16 JSON parameter string, an optional status callback, and an optional handle that is
 * passed in and may be written back.
 */
using System.Runtime.InteropServices;
using ComUnknown = CompletionCallbacks.ICompletionCallback;

namespace FireflyModules;

[ComImport]
[Guid("792a3938-c84d-4325-9e62-1583a27f4551")]
[ComVisible(true)]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IOperationHost
{
	/// <summary>
	/// For an IUnknown-based interface, the native vtable slots follow declaration order, so
	/// reordering, removing or inserting methods breaks the binding to the native object.
	/// </summary>
	void StartOperation([In][MarshalAs(UnmanagedType.LPWStr)] string paramsJson, [In][Optional][MarshalAs(UnmanagedType.Interface)] ComUnknown statusCallback, [In][Out][Optional] ref nint operationHandle);

	void ConnectOperation([In][MarshalAs(UnmanagedType.LPWStr)] string paramsJson, [In][Optional][MarshalAs(UnmanagedType.Interface)] ComUnknown statusCallback, [In][Out][Optional] ref nint operationHandle);

	void ReconnectOperation([In][MarshalAs(UnmanagedType.LPWStr)] string paramsJson, [In][Optional][MarshalAs(UnmanagedType.Interface)] ComUnknown statusCallback, [In][Out][Optional] ref nint operationHandle);

	void Stop([In][MarshalAs(UnmanagedType.LPWStr)] string paramsJson, [In][Optional][MarshalAs(UnmanagedType.Interface)] ComUnknown statusCallback, [In][Out][Optional] ref nint operationHandle);

	void UpdateOperation([In][MarshalAs(UnmanagedType.LPWStr)] string paramsJson, [In][Optional][MarshalAs(UnmanagedType.Interface)] ComUnknown statusCallback, [In][Out][Optional] ref nint operationHandle);
}
