/*
 * Imports a COM session interface whose four methods differ in shape. BeginOperation needs a
 * required IComNotifier next to the optional callback. SetCallback takes only a callback. SendData
 * pushes a raw buffer. OpenSession returns a session handle through an in/out reference.
 */
namespace ComInterop
{
	using System;
	using System.Runtime.InteropServices;

	[Guid("CE0DE604-FC37-4A1A-8FB0-2B6358ADDD89")]
	[ComVisible(true)]
	[ComImport()]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IComSession
	{

		#region Methods

		void BeginOperation(
						[MarshalAs(UnmanagedType.LPWStr)]
						[In] string paramsJson,
						[MarshalAs(UnmanagedType.Interface)]
						[In] ComInterop.IComNotifier notifier,
						[MarshalAs(UnmanagedType.Interface)]
						[In]
						[Optional] CompletionCallbacks.ICompletionCallback statusCallback,
						[Out]
						[In]
						[Optional] ref System.IntPtr operationHandle);

		/// <summary>
		/// It takes no JSON or handle, only the replacement callback.
		/// </summary>
		void SetCallback(
						[MarshalAs(UnmanagedType.Interface)]
						[In]
						[Optional] CompletionCallbacks.ICompletionCallback statusCallback);

		/// <summary>
		/// The buffer is an unmanaged pointer that the caller owns and keeps valid for the call,
		/// with bufferSize giving its length. bytesWritten comes back by reference.
		/// </summary>
		void SendData(
						[MarshalAs(UnmanagedType.LPWStr)]
						[In] string name,
						[In] System.IntPtr buffer,
						[In] uint bufferSize,
						[Out]
						[In] ref uint bytesWritten);

		void OpenSession(
						[MarshalAs(UnmanagedType.LPWStr)]
						[In] string paramsJson,
						[MarshalAs(UnmanagedType.Interface)]
						[In]
						[Optional] CompletionCallbacks.ICompletionCallback statusCallback,
						[Out]
						[In]
						[Optional] ref System.IntPtr sessionHandle);

		#endregion
	}
}
