/*
 * Imports a second unmanaged COM interface under its own GUID. It has the same five method names
 * and parameter layout as IAsyncComController, but its callback parameter is
 * CompletionCallbacks.ICompletionCallback. Because the interface is IUnknown-based, the
 * declaration order here fixes each method's vtable slot.
 */
namespace AsyncComService
{
	using System;
	using System.Runtime.InteropServices;

	[Guid("6C69DF80-9C9F-4208-87F3-ECDFC6946B25")]
	[ComVisible(true)]
	[ComImport()]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IAsyncComService
	{

		#region Methods

		/// <summary>
		/// Each method takes the JSON parameters as a null-terminated UTF-16 string. The callback
		/// and handle may be omitted by COM callers.
		/// </summary>
		void BeginOperation(
						[MarshalAs(UnmanagedType.LPWStr)]
						[In] string paramsJson,
						[In]
						[Optional] [MarshalAs(UnmanagedType.Interface)] CompletionCallbacks.ICompletionCallback statusCallback,
						[Out] [In]
						[Optional] ref System.IntPtr operationHandle);

		void SetCallback(
						[MarshalAs(UnmanagedType.LPWStr)]
						[In] string paramsJson,
						[In]
						[Optional] [MarshalAs(UnmanagedType.Interface)] CompletionCallbacks.ICompletionCallback statusCallback,
						[Out] [In]
						[Optional] ref System.IntPtr operationHandle);

		void BeginWork(
						[MarshalAs(UnmanagedType.LPWStr)]
						[In] string paramsJson,
						[In]
						[Optional] [MarshalAs(UnmanagedType.Interface)] CompletionCallbacks.ICompletionCallback statusCallback,
						[Out] [In]
						[Optional] ref System.IntPtr operationHandle);

		/// <summary>
		/// Stop has the same parameter list as the other methods, so a caller can pass a callback
		/// and read back a handle here too.
		/// </summary>
		void Stop(
						[MarshalAs(UnmanagedType.LPWStr)]
						[In] string paramsJson,
						[In]  [Optional] [MarshalAs(UnmanagedType.Interface)]
						CompletionCallbacks.ICompletionCallback statusCallback,
						[Out] [In]
						[Optional] ref System.IntPtr operationHandle);

		void ResumeWork(
						[MarshalAs(UnmanagedType.LPWStr)]
						[In] string paramsJson,
						[In]
						[Optional] [MarshalAs(UnmanagedType.Interface)] CompletionCallbacks.ICompletionCallback statusCallback,
						[Out] [In]
						[Optional] ref System.IntPtr operationHandle);

		#endregion
	}
}
