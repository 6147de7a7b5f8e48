/*
 * Reads DHCP option records stored in the registry for each network adapter and passes every
 * classless route entry (option 121) to a RouteManager through AddRouteEntry. Default-route
 * entries whose gateway already belongs to the adapter are skipped. StartWatching scans once, then
 * arms a registry change notification on the interfaces key. A thread-pool task waits for that
 * signal, arms a fresh watch and rescans all adapters, so each change leads to a full rescan. Each
 * watch keeps its own key handle and event in a RegistryWatchState.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using NLog;
using DorlaTor.Core;

namespace DhcpRouteCleanup;

public partial class DhcpRegistryWatcher
{
	/// <summary>
	/// Receives each classless route found in the registry through AddRouteEntry; created once in
	/// the constructor.
	/// </summary>
	private IpRouting.RouteManager routeManager;

	private static readonly Logger Log;

	/// <summary>
	/// Nonzero return values are treated as error codes and logged by WatchForRegistryChange.
	/// </summary>
	[DllImport("advapi32.dll", EntryPoint = "RegNotifyChangeKeyValue", CallingConvention = CallingConvention.StdCall)]
	[return: MarshalAs(UnmanagedType.U4)]
	public static extern int RegNotifyChangeKeyValue([In] nint hKey, [In][MarshalAs(UnmanagedType.Bool)] bool watchSubtree, [In][MarshalAs(UnmanagedType.U4)] RegistryNotifyFilter notifyFilter, [In][Optional] nint hEvent, [In][MarshalAs(UnmanagedType.Bool)] bool asynchronous);

	[DllImport("advapi32.dll", EntryPoint = "RegOpenKeyW", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
	[return: MarshalAs(UnmanagedType.U4)]
	public static extern int RegOpenKeyW([In] nint hKey, [In][Optional][MarshalAs(UnmanagedType.LPWStr)] string subKey, [In][Out] ref nint result);

	/// <summary>
	/// Opens the subkey and asks Windows to signal an auto-reset event on name or value changes
	/// anywhere beneath it, then starts a background wait. Each call makes a new one-shot
	/// registration, which WaitForChangeAndRearm renews after every signal. Errors are logged,
	/// never thrown.
	/// </summary>
	private void WatchForRegistryChange(string subkey, Action onChange)
	{
		RegistryWatchState state = new RegistryWatchState();
		state.owner = this;
		state.subkey = subkey;
		state.doOnRegistryKeyChange = onChange;
		Log.Trace("Launching WatchForRegistryChange");
		IntPtr ptr = IntPtr.Zero;
		try
		{
			int errorCode = RegOpenKeyW(new IntPtr(-2147483646), state.subkey, ref ptr);
			if (errorCode != 0)
			{
				Log.Warn($"call to RegOpenKeyW returned nonzero outcome: {errorCode}");
				return;
			}
			// The SafeRegistryHandle owns the raw key, so closing it in WaitForChangeAndRearm also
			// closes the key.
			state.watchedKeySafeHandle = new SafeRegistryHandle(ptr, ownsHandle: true);
			state.keyChangeEventWaitHandle = new EventWaitHandle(initialState: false, EventResetMode.AutoReset);
			// Asynchronous mode returns at once and signals the event instead of blocking.
			// ThreadAgnostic keeps the registration from being tied to the calling thread, which
			// matters because later watches are armed from pool threads.
			errorCode = RegNotifyChangeKeyValue(ptr, watchSubtree: true, RegistryNotifyFilter.ChangeName | RegistryNotifyFilter.ChangeLastSet | RegistryNotifyFilter.ThreadAgnostic, state.keyChangeEventWaitHandle.SafeWaitHandle.DangerousGetHandle(), asynchronous: true);
			if (errorCode != 0)
			{
				Log.Warn($"call to RegNotifyChangeKeyValue returned nonzero outcome: {errorCode}");
				return;
			}
			// Reached only when both calls succeeded, so the task always starts with an open key
			// and a registered event.
			Task.Run(state.WaitForChangeAndRearm);
		}
		catch (Exception ex)
		{
			Log.Error($"Exception in WatchForRegistryChange: {ex}");
		}
	}

	/// <summary>
	/// The first scan runs on the caller's thread; later scans run on pool threads after each
	/// change.
	/// </summary>
	public void StartWatching()
	{
		ScanDhcpInterfaces();
		WatchForRegistryChange("SYSTEM\\CurrentControlSet\\services\\Tcpip\\Parameters\\Interfaces\\", ScanDhcpInterfaces);
	}

	/// <summary>
	/// Adapters with no interfaces subkey or no DhcpInterfaceOptions value are skipped; the value
	/// is cast to byte[], the type used for binary registry data.
	/// </summary>
	public void ScanDhcpInterfaces()
	{
		Log.Trace("Dhcp registry scan beginning");
		foreach (INetworkAdapter networkAdapter in NetworkInterfaceProvider.GetAllNetworkAdaptersWithCache())
		{
			if (!RegistryManager.DoesKeyExist("SYSTEM\\CurrentControlSet\\services\\Tcpip\\Parameters\\Interfaces\\" + networkAdapter.Id))
			{
				continue;
			}
			object dhcpInterfaceOptions = RegistryManager.GetValue("SYSTEM\\CurrentControlSet\\services\\Tcpip\\Parameters\\Interfaces\\" + networkAdapter.Id, "DhcpInterfaceOptions");
			if (dhcpInterfaceOptions == null)
			{
				continue;
			}
			Log.Trace($"Interface {networkAdapter.Id} found to have {"DhcpInterfaceOptions"} key value");
			foreach (var routeRemoval in ParseRouteOptions((byte[])dhcpInterfaceOptions, networkAdapter))
			{
				Log.Trace($"Success: {routeRemoval.success}, Removed Gateway IP: {routeRemoval.gatewayIP}");
			}
		}
	}

	/// <summary>
	/// Walks the value as a chain of option records. The first byte of an 8-byte field is the
	/// option code, and the first byte of the next 4 bytes is the data length. A further 8 bytes
	/// are skipped, then the data follows, padded to a multiple of 4. Only option 121 data is
	/// decoded.
	/// </summary>
	public List<(bool success, string gatewayIP)> ParseRouteOptions(byte[] registryValue, INetworkAdapter networkAdapter)
	{
		List<(bool, string)> removalResults = new List<(bool, string)>();
		using (MemoryStream input = new MemoryStream(registryValue))
		{
			using BinaryReader binaryReader = new BinaryReader(input);
			while ((int)binaryReader.BaseStream.Position < registryValue.Length)
			{
				byte optionCode = binaryReader.ReadBytes(8)[0];
				byte dataLength = binaryReader.ReadBytes(4)[0];
				binaryReader.ReadBytes(4);
				binaryReader.ReadBytes(4);
				if (dataLength > 0)
				{
					// Padding example: a length of 5 reads (5 / 4 + 1) * 4 = 8 bytes and a length
					// of 8 reads exactly 8, which leaves the stream at the start of the next
					// record.
					byte[] data = binaryReader.ReadBytes((dataLength % 4 == 0) ? dataLength : ((dataLength / 4 + 1) * 4));
					if (optionCode == 121)
					{
						removalResults = RemoveClasslessRoutes(data, networkAdapter.Ipv4Index, networkAdapter.GatewayAddresses);
					}
				}
			}
		}
		return removalResults;
	}

	/// <summary>
	/// Each entry is a width byte, just enough destination bytes to cover that width, and a 4-byte
	/// gateway. Kept entries go to AddRouteEntry with the zero-padded destination and a mask built
	/// from the width. Each result pairs the outcome with the destination in dotted form.
	/// </summary>
	private List<(bool success, string gatewayIP)> RemoveClasslessRoutes(byte[] optionData, int ifIndex, IReadOnlyList<System.Net.IPAddress> existingGwAddresses)
	{
		List<(bool success, string gatewayIP)> removalResults = new List<(bool success, string gatewayIP)>();
		using (MemoryStream input = new MemoryStream(optionData))
		{
			using BinaryReader binaryReader = new BinaryReader(input);
			// The smallest entry is 1 width byte, no destination bytes for width 0 and 4 gateway bytes,
			// so anything of fewer than 5 bytes cannot hold another entry.
			while (binaryReader.BaseStream.Length - binaryReader.BaseStream.Position >= 5)
			{
				int prefixLength = binaryReader.ReadByte();
				// Width 24 reads (24 - 1) / 8 + 1 = 3 bytes and width 25 reads 4. Width 0 has no
				// destination bytes and uses the four zero bytes of IPAddress.Any.
				byte[] destinationBytes = ((prefixLength > 0) ? binaryReader.ReadBytes((prefixLength - 1) / 8 + 1) : System.Net.IPAddress.Any.GetAddressBytes());
				byte[] gatewayBytes = binaryReader.ReadBytes(4);
				System.Net.IPAddress gatewayAddress = new System.Net.IPAddress(gatewayBytes);
				bool shouldRemove = true;
				// Only width-0 entries are compared. A gateway equal to one of the adapter's
				// current gateways keeps the entry out, while any other gateway still goes to
				// AddRouteEntry.
				if (prefixLength == 0)
				{
					for (int i = 0; i < existingGwAddresses.Count; i++)
					{
						Log.Trace($"DHCP_REG: Comparing: {gatewayAddress} and gateway ip {existingGwAddresses[i]}");
						if (gatewayAddress.Equals(existingGwAddresses[i]))
						{
							shouldRemove = false;
							break;
						}
					}
				}
				if (shouldRemove)
				{
					bool removalOutcome = routeManager.AddRouteEntry(ToIpAddress(destinationBytes), MaskFromPrefixLength(prefixLength), gatewayAddress, ifIndex);
					Log.Info("Discovered record of option-121 route in registry, with: " + $"destination IP:{string.Join('.', destinationBytes)}, mask width:{prefixLength}, " + $"gateway IP: {string.Join('.', gatewayBytes)}. Removal outcome: {removalOutcome}");
					removalResults.Add((removalOutcome, string.Join('.', destinationBytes)));
				}
				else
				{
					Log.Info($"Discovered record of option-121 route in registry, with: destination IP:{string.Join('.', destinationBytes)}, mask width:{prefixLength}, gateway IP: {string.Join('.', gatewayBytes)}. Skipped removing, since it is a default route");
				}
			}
		}
		return removalResults;
	}

	/// <summary>
	/// Shifts all ones to the right. IPAddress(long) takes the lowest byte as the first octet, so
	/// width 24 gives 0x00FFFFFF, read as 255.255.255.0. Width 0 is handled separately because C#
	/// masks an int shift count to five bits, so a shift by 32 would leave all ones.
	/// </summary>
	private System.Net.IPAddress MaskFromPrefixLength(int prefixLength)
	{
		if (prefixLength == 0)
		{
			return new System.Net.IPAddress(0L);
		}
		return new System.Net.IPAddress((uint)(-1 >>> 32 - prefixLength));
	}

	private System.Net.IPAddress ToIpAddress(byte[] bytes)
	{
		byte[] addressBytes = new byte[4];
		if (bytes != null)
		{
			for (int i = 0; i < bytes.Length; i++)
			{
				addressBytes[i] = bytes[i];
			}
		}
		return new System.Net.IPAddress(addressBytes);
	}

	public DhcpRegistryWatcher()
	{
		routeManager = new IpRouting.RouteManager();
	}

	static DhcpRegistryWatcher()
	{
		Log = LogManager.GetCurrentClassLogger();
	}

	/// <summary>
	/// Carries what one registration needs to its background wait; each WatchForRegistryChange call
	/// makes a new instance, so watches share no handle or event.
	/// </summary>
	private sealed class RegistryWatchState
	{
		public DhcpRegistryWatcher owner;

		public string subkey;

		public Action doOnRegistryKeyChange;

		public EventWaitHandle keyChangeEventWaitHandle;

		public SafeRegistryHandle watchedKeySafeHandle;

		/// <summary>
		/// Blocks until the event fires, then arms a new watch before running the callback, so
		/// changes made during the rescan still signal the new event. Finally closes this
		/// registration's key handle.
		/// </summary>
		internal void WaitForChangeAndRearm()
		{
			try
			{
				Log.Trace("Registry change occured, handling it is running in background thread.");
				keyChangeEventWaitHandle.WaitOne();
				owner.WatchForRegistryChange(subkey, doOnRegistryKeyChange);
				doOnRegistryKeyChange();
				watchedKeySafeHandle.Close();
			}
			catch (Exception ex)
			{
				Log.Error($"Exception while waiting for registry key change handling: {ex}");
			}
		}
	}
}
