using System.Runtime.InteropServices;
using CompletionCallbacks;

namespace FireflyModules;

/// <summary>
/// The native SWG module's engine interface as ModuleContracts.SwgModuleWrapper calls it: each
/// operation takes JSON parameters, an optional status callback and a handle that is read and
/// written; Cancel carries a configuration update and takes no callback. The native side's IID
/// is not in this source, so none is given here.
/// </summary>
[ComVisible(true)]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IOperationHostExtended
{
	void Initialize([In][MarshalAs(UnmanagedType.LPWStr)] string paramsJson, [In][Optional][MarshalAs(UnmanagedType.Interface)] ICompletionCallback statusCallback, [In][Out][Optional] ref nint operationHandle);

	void Subscribe([In][MarshalAs(UnmanagedType.LPWStr)] string paramsJson, [In][Optional][MarshalAs(UnmanagedType.Interface)] ICompletionCallback statusCallback, [In][Out][Optional] ref nint operationHandle);

	void start([In][MarshalAs(UnmanagedType.LPWStr)] string paramsJson, [In][Optional][MarshalAs(UnmanagedType.Interface)] ICompletionCallback statusCallback, [In][Out][Optional] ref nint operationHandle);

	void stop([In][MarshalAs(UnmanagedType.LPWStr)] string paramsJson, [In][Optional][MarshalAs(UnmanagedType.Interface)] ICompletionCallback statusCallback, [In][Out][Optional] ref nint operationHandle);

	void GetStatus([In][MarshalAs(UnmanagedType.LPWStr)] string paramsJson, [In][Optional][MarshalAs(UnmanagedType.Interface)] ICompletionCallback statusCallback, [In][Out][Optional] ref nint operationHandle);

	void Cancel([In][MarshalAs(UnmanagedType.LPWStr)] string swgConfig);
}
