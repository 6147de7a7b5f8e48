/*
 * Native list layout of an entry count, then address entries; only one entry is marshalled inline.
 */
using System.Runtime.InteropServices;

namespace InterfaceTable
{
	internal struct AddressList
	{
		public uint Count;

		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
		public NativeIpHelper.NativeNetworkAddressInfo[] Entries;
	}
}
