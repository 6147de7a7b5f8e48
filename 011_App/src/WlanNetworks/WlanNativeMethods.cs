/*
 * Declares the platform-invoke bindings to the Windows Native Wifi API in wlanapi.dll and the
 * struct layouts its calls fill in. A caller opens a client handle and uses it to enumerate
 * interfaces, list visible networks for an interface GUID, or register a notification callback,
 * then closes it. Buffers the API returns as pointers are read through the structs here and
 * released with WlanFreeMemory. Each struct's field order and sizes must match the native record,
 * since marshaling copies fields in sequence.
 */
namespace WlanNetworks {
    using System;
    using System.Runtime.InteropServices;

    using DorlaTor.Core.Ipc.Model.Wifi;

    public static partial class WlanNativeMethods {
        /// <summary>
        /// Returns zero on success; the handle written to clientHandle must later be released with
        /// WlanCloseHandle, and negotiatedVersion reports the API version the service agreed to.
        /// </summary>
        [DllImport("wlanapi.dll", EntryPoint = "WlanOpenHandle", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 WlanOpenHandle(
            [In, MarshalAs(UnmanagedType.U4)] UInt32 clientVersion,
            IntPtr pReserved,
            [Out] out UInt32 negotiatedVersion,
            [Out] out IntPtr clientHandle
        );

        [DllImport("wlanapi.dll", EntryPoint = "WlanCloseHandle", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 WlanCloseHandle(
            [In] IntPtr clientHandle,
            IntPtr pReserved
        );

        /// <summary>
        /// The interface list written to ppInterfaceList starts with two 32-bit counts ahead of its
        /// InterfaceInfo entries, and it must be freed with WlanFreeMemory.
        /// </summary>
        [DllImport("wlanapi.dll", EntryPoint = "WlanEnumInterfaces", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 WlanEnumInterfaces(
            [In] IntPtr clientHandle,
            IntPtr pReserved,
            [Out] out IntPtr ppInterfaceList
        );

        /// <summary>
        /// The GUID is passed to native code as a pointer. The returned list also begins with two
        /// 32-bit counts ahead of its AvailableNetwork entries, and it must be freed with
        /// WlanFreeMemory.
        /// </summary>
        [DllImport("wlanapi.dll", EntryPoint = "WlanGetAvailableNetworkList", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 WlanGetAvailableNetworkList(
            [In] IntPtr clientHandle,
            [In, MarshalAs(UnmanagedType.LPStruct)] Guid interfaceGuid,
            [In, MarshalAs(UnmanagedType.U4)] UInt32 flags,
            IntPtr pReserved,
            [Out] out IntPtr ppAvailableNetworkList
        );

        /// <summary>
        /// Call this once for each buffer the service returned, and only after the last read from
        /// that buffer.
        /// </summary>
        [DllImport("wlanapi.dll", EntryPoint = "WlanFreeMemory", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern void WlanFreeMemory(
            IntPtr pMemory
        );

        /// <summary>
        /// Native code keeps only a function pointer, so managed code must keep the callback
        /// delegate referenced for as long as it stays registered. prevNotif receives the sources
        /// that were registered before this call.
        /// </summary>
        [DllImport("wlanapi.dll", EntryPoint = "WlanRegisterNotification", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern uint WlanRegisterNotification(
            [In] IntPtr clientHandle,
            [In, MarshalAs(UnmanagedType.U4)] NotificationSource notifSource,
            [In, MarshalAs(UnmanagedType.Bool)] bool ignoreDuplicate,
            [In, MarshalAs(UnmanagedType.FunctionPtr)] NotificationCallback funcCallback,
            [In] IntPtr callbackContext,
            [In] IntPtr pReserved,
            [Out, MarshalAs(UnmanagedType.U4)] out NotificationSource prevNotif
        );

        /// <summary>
        /// Mirrors one interface-list entry; the description is 256 UTF-16 characters stored
        /// inline, not a pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct InterfaceInfo {
            [MarshalAs(UnmanagedType.Struct)]
            public Guid InterfaceGuid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string Description;
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 State;
        }

        /// <summary>
        /// The notification record arrives by pointer. Any pointer inside it is only valid during the
        /// call.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void NotificationCallback(ref NotificationData notifyData, IntPtr context);

        /// <summary>
        /// Mirrors one available-network entry; changing the order or size of any field shifts
        /// every field after it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct AvailableNetwork {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string ProfileName;
            /// <summary>
            /// Only the first Ssid.Length bytes are meaningful.
            /// </summary>
            public Dot11Ssid Ssid;
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 BssType;
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 NumberOfBssids;
            /// <summary>
            /// UnmanagedType.Bool matches the four-byte Win32 BOOL; a one-byte bool would misalign
            /// every field after it.
            /// </summary>
            [MarshalAs(UnmanagedType.Bool)]
            public bool IsConnectable;
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 NotConnectableReason;
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 PhyTypeCount;
            /// <summary>
            /// Only the first PhyTypeCount slots hold values, and HasMorePhyTypes is set when the
            /// network supports more than these eight.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public UInt32[] PhyTypes;
            [MarshalAs(UnmanagedType.Bool)]
            public bool HasMorePhyTypes;
            /// <summary>
            /// A percentage from 0 to 100.
            /// </summary>
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 SignalQuality;
            [MarshalAs(UnmanagedType.Bool)]
            public bool SecurityEnabled;
            /// <summary>
            /// Marshaled as four bytes, so the enum's underlying type must stay 32 bits wide.
            /// </summary>
            [MarshalAs(UnmanagedType.U4)]
            public DorlaTor.Core.Ipc.Model.Wifi.Dot11AuthAlgorithm DefaultAuthAlgorithm;
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 DefaultCipherAlgorithm;
            [MarshalAs(UnmanagedType.U4)]
            public AvailableNetworkFlags Flags;
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 Reserved;
        }

        /// <summary>
        /// Mirrors the record handed to NotificationCallback; Source and Code identify the event,
        /// and DataSize counts the bytes at Data.
        /// </summary>
        public struct NotificationData {
            [MarshalAs(UnmanagedType.U4)]
            public NotificationSource Source;
            [MarshalAs(UnmanagedType.I4)]
            public UInt32 Code;
            [MarshalAs(UnmanagedType.Struct)]
            public Guid InterfaceGuid;
            [MarshalAs(UnmanagedType.I4)]
            public UInt32 DataSize;
            /// <summary>
            /// Data may be zero when DataSize is zero.
            /// </summary>
            [MarshalAs(UnmanagedType.SysInt)]
            public IntPtr Data;
        }

        /// <summary>
        /// The SSID is raw bytes, not a terminated string; Length, at most 32, says how many
        /// leading bytes count.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct Dot11Ssid {
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 Length;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public Byte[] Bytes;
        }

        /// <summary>
        /// Two consecutive 32-bit fields, major first.
        /// </summary>
        public struct VersionPair {
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 Major;
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 Minor;
        }
    }
}
