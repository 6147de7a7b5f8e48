/*
 * IUnknown-based COM callback interface whose vtable slots follow declaration order; ReadBuffer
 * passes the size both in and out.
 */
using System;
using System.Runtime.InteropServices;

namespace ComCallbackInterop
{
	[ComImport]
	[Guid("85576441-1F43-4E72-B53F-8A87B3562166")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[ComVisible(true)]
	public interface IComBufferCallback
	{
		void ReadBuffer([In] [Out] ref uint size, IntPtr buffer);

		void Initialize();

		void Shutdown();
	}
}
