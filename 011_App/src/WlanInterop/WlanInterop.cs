/*
 * Declares managed mirrors of native WLAN records and P/Invoke entry points into wlanapi.dll. A
 * caller opens a client handle, enumerates interfaces and available networks, and registers for
 * notifications through a StdCall callback, all against that handle, then closes it with
 * WlanCloseHandle. The enumeration calls hand back native memory through out pointers, which is
 * released with WlanFreeMemory once read. Sequential layouts with the Unicode charset keep field
 * order and string width in step with the native records.
 */
using System;
using System.Runtime.InteropServices;
using DorlaTor.Core.Ipc.Model.Wifi;

namespace WlanInterop;

public static partial class WlanInterop
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WlanAvailableNetwork
    {
        /// <summary>
        /// ByValTStr with Unicode stores 256 UTF-16 characters inline, so this field takes 512
        /// bytes of the record rather than a pointer.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string ProfileName;

        public SsidInfo Ssid;

        [MarshalAs(UnmanagedType.U4)]
        public uint Flags;

        [MarshalAs(UnmanagedType.U4)]
        public uint Reserved;

        /// <summary>
        /// UnmanagedType.Bool is the 4-byte Win32 BOOL, not a 1-byte value.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool IsSecure;

        [MarshalAs(UnmanagedType.U4)]
        public uint ConnectionMode;

        [MarshalAs(UnmanagedType.U4)]
        public uint PhysicalType;

        /// <summary>
        /// Eight inline 32-bit slots, 32 bytes; resizing or removing this shifts every later field
        /// off its native offset.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public uint[] Padding;

        [MarshalAs(UnmanagedType.Bool)]
        public bool AutoConnect;

        [MarshalAs(UnmanagedType.U4)]
        public uint SignalQuality;

        [MarshalAs(UnmanagedType.Bool)]
        public bool IsHidden;

        /// <summary>
        /// The enum travels as a 32-bit unsigned value.
        /// </summary>
        [MarshalAs(UnmanagedType.U4)]
        public Dot11AuthAlgorithm AuthAlgorithm;

        [MarshalAs(UnmanagedType.U4)]
        public uint CipherAlgorithm;

        [MarshalAs(UnmanagedType.U4)]
        public Dot11BssKind BssType;

        [MarshalAs(UnmanagedType.U4)]
        public uint ExtraFlags;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SsidInfo
    {
        [MarshalAs(UnmanagedType.U4)]
        public uint Length;

        /// <summary>
        /// The buffer is always 32 inline bytes, whatever Length holds.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] Bytes;
    }

    /// <summary>
    /// Without a layout attribute a C# struct is still sequential, so this is two consecutive
    /// 32-bit values.
    /// </summary>
    public struct VersionPair
    {
        [MarshalAs(UnmanagedType.U4)]
        public uint MajorVersion;

        [MarshalAs(UnmanagedType.U4)]
        public uint MinorVersion;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct InterfaceInfo
    {
        /// <summary>
        /// The GUID is stored inline as 16 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.Struct)]
        public Guid InterfaceGuid;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Description;

        [MarshalAs(UnmanagedType.U4)]
        public uint State;
    }

    public struct NotificationData
    {
        [MarshalAs(UnmanagedType.U4)]
        public NotificationType Type;

        [MarshalAs(UnmanagedType.I4)]
        public uint DataSize;

        [MarshalAs(UnmanagedType.Struct)]
        public Guid ProviderGuid;

        [MarshalAs(UnmanagedType.I4)]
        public uint Flags;

        /// <summary>
        /// SysInt makes this field pointer-sized, 4 or 8 bytes by process bitness.
        /// </summary>
        [MarshalAs(UnmanagedType.SysInt)]
        public IntPtr DataPointer;
    }

    /// <summary>
    /// StdCall is declared here; the native caller must use the same calling convention or the stack
    /// is unbalanced.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void NotificationCallback(ref NotificationData notifyData, IntPtr context);

    /// <summary>
    /// A zero result means success; clientHandle is then passed to every other call and released
    /// with WlanCloseHandle.
    /// </summary>
    [DllImport("wlanapi.dll", EntryPoint = "WlanOpenHandle", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U4)]
    public static extern uint WlanOpenHandle([MarshalAs(UnmanagedType.U4)] uint clientVersion, IntPtr reserved, out uint negotiatedVersion,
        out IntPtr clientHandle);

    [DllImport("wlanapi.dll", EntryPoint = "WlanCloseHandle", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U4)]
    public static extern uint WlanCloseHandle(IntPtr clientHandle, IntPtr reserved);

    /// <summary>
    /// interfaceList receives native memory that the caller releases with WlanFreeMemory after
    /// reading it.
    /// </summary>
    [DllImport("wlanapi.dll", EntryPoint = "WlanEnumInterfaces", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U4)]
    public static extern uint WlanEnumInterfaces(IntPtr clientHandle, IntPtr reserved, out IntPtr interfaceList);

    /// <summary>
    /// LPStruct passes the Guid by pointer; networkList receives native memory to release with
    /// WlanFreeMemory.
    /// </summary>
    [DllImport("wlanapi.dll", EntryPoint = "WlanGetAvailableNetworkList", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U4)]
    public static extern uint WlanGetAvailableNetworkList(IntPtr clientHandle, [MarshalAs(UnmanagedType.LPStruct)] Guid interfaceGuid,
        [MarshalAs(UnmanagedType.U4)] uint flags, IntPtr reserved, out IntPtr networkList);

    [DllImport("wlanapi.dll", EntryPoint = "WlanFreeMemory", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern void WlanFreeMemory(IntPtr memory);

    /// <summary>
    /// The marshalled function pointer does not keep the delegate alive, so the caller must hold a
    /// reference to it for as long as the registration lasts.
    /// </summary>
    [DllImport("wlanapi.dll", EntryPoint = "WlanRegisterNotification", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U4)]
    public static extern uint WlanRegisterNotification(IntPtr clientHandle, [MarshalAs(UnmanagedType.U4)] NotificationType notificationSource,
        [MarshalAs(UnmanagedType.Bool)] bool ignoreDuplicate, [MarshalAs(UnmanagedType.FunctionPtr)] NotificationCallback callback,
        IntPtr context, IntPtr reserved, [MarshalAs(UnmanagedType.U4)] out NotificationType previousNotificationSource);
}
