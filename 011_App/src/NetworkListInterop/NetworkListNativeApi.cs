/*
 * Declares COM interop interfaces for listing network connections and watching them from managed
 * code. A provider enumerates connection points or finds one by interface ID. A connection point
 * takes a sink object through Advise and returns a cookie that Unadvise later takes back. The
 * manager, network and connection interfaces report names, IDs, flags, connectivity levels and
 * categories. INetworkListEvents declares callbacks keyed by session ID.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NetworkListInterop
{
	public partial class NetworkListNativeApi
	{
		/// <summary>
		/// For every ComImport interface here, the order in which methods are declared fixes the
		/// vtable slot each call goes through, so members must not be reordered, inserted or
		/// removed.
		/// </summary>
		[Guid("B196B284-BAB4-101A-B69C-00AA00341D07")]
		[ComImport]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		public interface INetworkConnectionProvider
		{
			/// <summary>
			/// The out parameter is marshaled as an interface pointer, so the caller receives a
			/// runtime callable wrapper around the native object.
			/// </summary>
			void EnumConnectionPoints([Out] [MarshalAs(UnmanagedType.Interface)] out INetworkEnumerator ppEnum);

			void FindConnectionPoint(ref Guid riid, [Out] [MarshalAs(UnmanagedType.Interface)] out INetworkConnectionPoint pBound);
		}

		[Guid("B196B285-BAB4-101A-B69C-00AA00341D07")]
		[ComImport]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		public interface INetworkEnumerator
		{
			/// <summary>
			/// rgelt is a buffer the caller supplies, and pceltFetched reports how many of the celt
			/// requested entries were written to it.
			/// </summary>
			void Next(uint celt, IntPtr rgelt, out uint pceltFetched);

			void Skip(uint celt);

			void Reset();

			void Clone(out INetworkEnumerator ppEnum);
		}

		[Guid("B196B286-BAB4-101A-B69C-00AA00341D07")]
		[ComImport]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		public interface INetworkConnectionPoint
		{
			void GetClassId(out Guid pRiid);

			void GetNetworkEnumerator([Out] [MarshalAs(UnmanagedType.Interface)] out INetworkConnectionProvider ppContainer);

			/// <summary>
			/// Unadvise only accepts the cookie returned here, so callers must keep it for as long
			/// as the subscription lasts.
			/// </summary>
			void Advise([In] [MarshalAs(UnmanagedType.IUnknown)] object punkObject, [MarshalAs(UnmanagedType.I4)] out uint pdwCookie);

			void Unadvise([In] [MarshalAs(UnmanagedType.I4)] uint dwCookie);

			void GetEnumerator([Out] [MarshalAs(UnmanagedType.Interface)] out INetworkConnectionEnumerator ppEnum);
		}

		[Guid("B196B287-BAB4-101A-B69C-00AA00341D07")]
		[ComImport]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		public interface INetworkConnectionEnumerator
		{
			/// <summary>
			/// Unlike the enumerator above, rgelt here is an out parameter that the callee writes.
			/// </summary>
			void Next(uint celt, out IntPtr rgelt, out uint pceltFetched);

			void Skip(uint celt);

			void Reset();

			void Clone(out INetworkConnectionEnumerator ppEnum);
		}

		/// <summary>
		/// This interface has no InterfaceType attribute, unlike the IUnknown-based ones above, so
		/// interop treats it as dual by default.
		/// </summary>
		[Guid("DCB00000-570F-4A9B-8D69-199FDBA5723B")]
		[ComImport]
		public interface INetworkListManager
		{
			/// <summary>
			/// No PreserveSig is applied, so a failing HRESULT is thrown as an exception and the
			/// int result is marshaled as the method's retval, not as the HRESULT.
			/// </summary>
			int GetNetworks(NetworkEnumFlags connectivity, [Out] [MarshalAs(UnmanagedType.Interface)] out IEnumerable networks);

			int GetNetwork(Guid networkId, [Out][MarshalAs(UnmanagedType.Interface)] out INetworkInfo network);

			int GetNetworkConnections([Out][MarshalAs(UnmanagedType.Interface)] out IEnumerable networks);

			int GetNetworkConnection(Guid sessionId, [Out][MarshalAs(UnmanagedType.Interface)] out INetworkConnection connection);

			[SpecialName]
			bool IsConnectedToInternet();

			[SpecialName]
			bool IsConnected();

			int GetConnectivity(out NetworkConnectivityLevel level);
		}

		[Guid("DCB00002-570F-4A9B-8D69-199FDBA5723B")]
		[ComImport]
		public interface INetworkInfo
		{
			int GetName([Out] [MarshalAs(UnmanagedType.BStr)] out string name);

			int SetName([In] [MarshalAs(UnmanagedType.BStr)] string name);

			int GetDescription([Out] [MarshalAs(UnmanagedType.BStr)] out string description);

			int SetDescription([In] [MarshalAs(UnmanagedType.BStr)] string description);

			int GetNetworkId(out Guid networkId);

			int GetFlags(out NetworkConnectionFlags flags);

			int GetNetworkConnections([Out][MarshalAs(UnmanagedType.Interface)] out IEnumerable networks);

			/// <summary>
			/// Each timestamp arrives as two 32-bit halves. Combining them as (high &lt;&lt; 32) |
			/// low gives the 64-bit value; for example, high 1 and low 5 give 4294967301.
			/// </summary>
			int GetTimes(out uint dateCreatedLow, out uint dateCreatedHigh, out uint dateLastConnectedLow, out uint dateLastConnectedHigh);

			[SpecialName]
			bool IsConnectedToInternet();

			[SpecialName]
			bool IsConnected();

			int GetConnectivity(out NetworkConnectivityLevel level);

			int GetCategory(out NetworkCategory category);

			int SetCategory([In] NetworkCategory category);
		}

		[Guid("DCB00004-570F-4A9B-8D69-199FDBA5723B")]
		[ComImport]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		public interface INetworkEventRegistry
		{
			void Subscribe(Guid sessionId);

			void Unsubscribe(Guid sessionId);

			void AdviseConnectivityChanged(Guid sessionId, NetworkConnectivityLevel level);

			void AdvisePropertyChanged(Guid sessionId, NetworkPropertyChange properties);
		}

		[Guid("DCB00005-570F-4A9B-8D69-199FDBA5723B")]
		[ComImport]
		public interface INetworkConnection
		{
			int GetNetworkInfo([Out][MarshalAs(UnmanagedType.Interface)] out INetworkInfo network);

			[SpecialName]
			bool IsConnectedToInternet();

			[SpecialName]
			bool IsConnected();

			int GetConnectivity(out NetworkConnectivityLevel level);

			int GetConnectionId(out Guid interfaceGuid);

			int GetNetworkId(out Guid networkId);

			int GetFlags(out NetworkConnectionFlags networkFlags);
		}

		[Guid("DCB00007-570F-4A9B-8D69-199FDBA5723B")]
		[ComImport]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		public interface INetworkListEvents
		{
			/// <summary>
			/// Both callbacks identify the affected connection by sessionId and carry either the
			/// new connectivity level or the set of changed properties.
			/// </summary>
			void NetworkConnectionConnectivityChanged(Guid sessionId, NetworkConnectivityLevel connectivity);

			void NetworkConnectionPropertyChanged(Guid sessionId, NetworkPropertyChange properties);
		}
	}
}
