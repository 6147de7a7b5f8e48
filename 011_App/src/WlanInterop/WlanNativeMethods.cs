/*
 * Declares the P/Invoke surface for the Windows Native Wifi API in wlanapi.dll: the records it
 * hands back and the functions to open a client handle, enumerate interfaces, list visible
 * networks and register for notifications. A caller opens a handle with WlanOpenHandle and passes
 * it to the other calls. It frees each list they return with WlanFreeMemory and finally closes the
 * handle with WlanCloseHandle. Notifications arrive on the callback delegate as a
 * WlanNotificationData record whose DataPointer and DataSize describe a source-specific payload.
 */
using System;
namespace WlanInterop;

using System.Runtime.InteropServices;
using DorlaTor.Core.Ipc.Model.Wifi;

public static partial class WlanNativeMethods
{
    /// <summary>
    /// StdCall matches the native callback convention, and the record arrives by ref so it is read
    /// where native code placed it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void WlanNotificationCallback(ref WlanNotificationData notifyData, IntPtr context);

    /// <summary>
    /// Field order and sizes must match the native notification record exactly, since it is read
    /// through the pointer native code passes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WlanNotificationData
    {
        [MarshalAs(UnmanagedType.U4)]
        public WlanNotificationSource NotificationSource;

        [MarshalAs(UnmanagedType.I4)]
        public uint NotificationCode;

        [MarshalAs(UnmanagedType.Struct)]
        public Guid InterfaceGuid;

        [MarshalAs(UnmanagedType.I4)]
        public uint DataSize;

        /// <summary>
        /// Points to DataSize bytes whose layout depends on NotificationSource and
        /// NotificationCode.
        /// </summary>
        [MarshalAs(UnmanagedType.SysInt)]
        public IntPtr DataPointer;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct Dot11Ssid
    {
        /// <summary>
        /// Only the first Length bytes of Ssid are meaningful; the array is always marshalled as 32
        /// bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.U4)]
        public uint Length;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] Ssid;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WlanAvailableNetwork
    {
        /// <summary>
        /// Held inline as a fixed 256-character UTF-16 buffer, so the struct has a fixed native
        /// size.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string ProfileName;

        public Dot11Ssid Ssid;

        [MarshalAs(UnmanagedType.U4)]
        public uint BssType;

        [MarshalAs(UnmanagedType.U4)]
        public uint BssidCount;

        [MarshalAs(UnmanagedType.Bool)]
        public bool IsConnectable;

        [MarshalAs(UnmanagedType.U4)]
        public uint NotConnectableReason;

        [MarshalAs(UnmanagedType.U4)]
        public uint PhyTypeCount;

        /// <summary>
        /// Always 8 slots; only the first PhyTypeCount are valid, and MorePhyTypes tells whether
        /// further types did not fit.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public uint[] PhyTypes;

        [MarshalAs(UnmanagedType.Bool)]
        public bool MorePhyTypes;

        /// <summary>
        /// Native value on a 0 to 100 scale.
        /// </summary>
        [MarshalAs(UnmanagedType.U4)]
        public uint SignalQuality;

        [MarshalAs(UnmanagedType.Bool)]
        public bool SecurityEnabled;

        [MarshalAs(UnmanagedType.U4)]
        public Dot11AuthAlgorithm AuthAlgorithm;

        [MarshalAs(UnmanagedType.U4)]
        public uint CipherAlgorithm;

        [MarshalAs(UnmanagedType.U4)]
        public AvailableNetworkFlags Flags;

        /// <summary>
        /// Kept so the managed layout spans the whole native record.
        /// </summary>
        [MarshalAs(UnmanagedType.U4)]
        public uint Reserved;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WlanInterfaceInfo
    {
        [MarshalAs(UnmanagedType.Struct)]
        public Guid InterfaceGuid;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Description;

        [MarshalAs(UnmanagedType.U4)]
        public uint State;
    }

    public struct WlanApiVersion
    {
        [MarshalAs(UnmanagedType.U4)]
        public uint Major;
        [MarshalAs(UnmanagedType.U4)]
        public uint Minor;
    }

    /// <summary>
    /// Returns a Win32 error code, zero on success. The handle it yields must later be closed with
    /// WlanCloseHandle.
    /// </summary>
    [DllImport("wlanapi.dll", EntryPoint = "WlanOpenHandle", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U4)]
    public static extern uint WlanOpenHandle([MarshalAs(UnmanagedType.U4)] uint clientVersion, IntPtr reserved, out uint negotiatedVersion, out IntPtr clientHandle);

    [DllImport("wlanapi.dll", EntryPoint = "WlanCloseHandle", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U4)]
    public static extern uint WlanCloseHandle(IntPtr clientHandle, IntPtr reserved);

    /// <summary>
    /// On success interfaceList points to native-allocated memory that must be released with
    /// WlanFreeMemory.
    /// </summary>
    [DllImport("wlanapi.dll", EntryPoint = "WlanEnumInterfaces", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U4)]
    public static extern uint WlanEnumInterfaces(IntPtr clientHandle, IntPtr reserved, out IntPtr interfaceList);

    /// <summary>
    /// LPStruct passes the Guid as a pointer, as the native signature expects. The returned list is
    /// native memory to release with WlanFreeMemory.
    /// </summary>
    [DllImport("wlanapi.dll", EntryPoint = "WlanGetAvailableNetworkList", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U4)]
    public static extern uint WlanGetAvailableNetworkList(IntPtr clientHandle, [MarshalAs(UnmanagedType.LPStruct)] Guid interfaceGuid, [MarshalAs(UnmanagedType.U4)] uint flags, System.IntPtr reserved, out System.IntPtr availableNetworkList);

    [DllImport("wlanapi.dll", EntryPoint = "WlanFreeMemory", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern void WlanFreeMemory(IntPtr memory);

    /// <summary>
    /// Native code keeps only a function pointer to the callback. The caller must hold a reference
    /// to the delegate for as long as the registration stands, or the garbage collector may reclaim
    /// it before the next notification.
    /// </summary>
    [DllImport("wlanapi.dll", EntryPoint = "WlanRegisterNotification", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U4)]
    public static extern uint WlanRegisterNotification(IntPtr clientHandle,
       [MarshalAs(UnmanagedType.U4)] WlanNotificationSource notificationSource,
       [MarshalAs(UnmanagedType.Bool)] bool ignoreDuplicate,
       [MarshalAs(UnmanagedType.FunctionPtr)] WlanNotificationCallback callback,
       IntPtr callbackContext,
       IntPtr reserved,
       [MarshalAs(UnmanagedType.U4)] out WlanNotificationSource previousNotificationSource);
}
