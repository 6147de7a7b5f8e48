/*
 * Imports an unmanaged COM interface by its GUID. It is declared IUnknown-based, so method slots
 * follow declaration order. All five methods share one signature: a JSON parameter string passed
 * as a UTF-16 pointer, an optional h1bm4Cri6oecoD2lcvyk.IStatusCallback interface pointer, and an
 * optional in/out handle.
 */
namespace AsyncComControl
{
	using System;
	using System.Runtime.InteropServices;

	[Guid("94D85B64-7FCC-4A15-9E32-FA51CEB2012C")]
	[ComVisible(true)]
	[ComImport()]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IAsyncComController
	{

		#region Methods

		/// <summary>
		/// The vtable is bound by position, so inserting, removing or reordering methods makes
		/// calls land on the wrong native slot.
		/// </summary>
		void BeginOperation(
						[MarshalAs(UnmanagedType.LPWStr)]
						[In] string paramsJson,
						[In]
						[Optional] [MarshalAs(UnmanagedType.Interface)] h1bm4Cri6oecoD2lcvyk.IStatusCallback statusCallback,
						[Out] [In]
						[Optional] ref System.IntPtr operationHandle);

		void SetCallback(
						[MarshalAs(UnmanagedType.LPWStr)]
						[In] string paramsJson,
						[In]
						[Optional] [MarshalAs(UnmanagedType.Interface)] h1bm4Cri6oecoD2lcvyk.IStatusCallback statusCallback,
						[Out] [In]
						[Optional] ref System.IntPtr operationHandle);

		void BeginWork(
						[MarshalAs(UnmanagedType.LPWStr)]
						[In] string paramsJson,
						[In]
						[Optional] [MarshalAs(UnmanagedType.Interface)] h1bm4Cri6oecoD2lcvyk.IStatusCallback statusCallback,
						[Out] [In]
						[Optional] ref System.IntPtr operationHandle);

		void Stop(
						[MarshalAs(UnmanagedType.LPWStr)]
						[In] string paramsJson,
						[In]  [Optional] [MarshalAs(UnmanagedType.Interface)]
						h1bm4Cri6oecoD2lcvyk.IStatusCallback statusCallback,
						[Out] [In]
						[Optional] ref System.IntPtr operationHandle);

		void ResumeWork(
						[MarshalAs(UnmanagedType.LPWStr)]
						[In] string paramsJson,
						[In]
						[Optional] [MarshalAs(UnmanagedType.Interface)] h1bm4Cri6oecoD2lcvyk.IStatusCallback statusCallback,
						[Out] [In]
						[Optional] ref System.IntPtr operationHandle);

		#endregion
	}
}
