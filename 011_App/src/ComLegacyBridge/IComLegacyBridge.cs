/*
 * Imports a one-method COM interface that sets a named option, passed as UTF-16, to an unsigned
 * 32-bit value.
 */
namespace ComLegacyBridge
{
	using System;
	using System.Runtime.InteropServices;

	[Guid("15E23266-797F-4DB8-B660-3ED1E87E4F19")]
	[ComVisible(true)]
	[ComImport()]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IComLegacyBridge
	{

		#region Methods

		void SetOption(
						[MarshalAs(UnmanagedType.LPWStr)]
						string name, uint value);

		#endregion
	}
}
