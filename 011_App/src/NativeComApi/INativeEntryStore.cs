/*
 * Declares a COM interface, bound by GUID to a native object, whose members take wide strings,
 * flags and identifiers and write text back into caller-supplied buffers. Every member uses
 * PreserveSig, so each native status arrives as a uint return value instead of an exception, and
 * callers must check it themselves.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace NativeComApi
{
    /// <summary>
    /// With InterfaceIsIUnknown, the member order below fixes the native vtable slots, so
    /// reordering, inserting or removing a member sends calls to the wrong native function.
    /// </summary>
    [Guid("EA502723-A23D-11d1-A7D3-0000F87571E3")]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface INativeEntryStore
    {
        [PreserveSig]
        uint CreateEntry([MarshalAs(UnmanagedType.LPWStr)] [In] string catalogName, [MarshalAs(UnmanagedType.LPWStr)] [In] string namespaceName, [In] uint flags);

        [PreserveSig]
        uint OpenEntry([MarshalAs(UnmanagedType.LPWStr)] [In] string reserved, [In] uint flags);

        [PreserveSig]
        uint CloseEntry([In] uint registrationID);

        [PreserveSig]
        uint DeleteEntry([MarshalAs(UnmanagedType.LPWStr)] [In] string reserved, [In] uint flags);

        /// <summary>
        /// Both bools marshal as 4-byte Win32 BOOL values, and LPStruct passes each Guid by pointer
        /// rather than by value.
        /// </summary>
        [PreserveSig]
        uint Save([MarshalAs(UnmanagedType.Bool)] [In] bool isSynchronous, [MarshalAs(UnmanagedType.Bool)] [In] bool setAsCurrent, [MarshalAs(UnmanagedType.LPStruct)] [In] Guid commitId, [MarshalAs(UnmanagedType.LPStruct)] [In] Guid parentCommitId);

        [PreserveSig]
        uint Reset();

        /// <summary>
        /// Create the StringBuilder with capacity of at least charLimit so the native write fits in
        /// the buffer it receives.
        /// </summary>
        [PreserveSig]
        uint ReadName([MarshalAs(UnmanagedType.LPWStr)] [Out] StringBuilder path, [In] int charLimit);

        [PreserveSig]
        uint ReadDescription([MarshalAs(UnmanagedType.LPWStr)] [Out] StringBuilder path, [In] int charLimit);

        [PreserveSig]
        uint FindEntry([MarshalAs(UnmanagedType.LPWStr)] [In] string path);

        [PreserveSig]
        uint GetPath([MarshalAs(UnmanagedType.LPWStr)] [Out] StringBuilder identifiers, [In] int charLimit);

        [PreserveSig]
        uint ReadValue([In] uint identifier, [MarshalAs(UnmanagedType.LPWStr)] [Out] StringBuilder value, [In] int charLimit);

        [PreserveSig]
        uint ReadData([In] uint identifier, [MarshalAs(UnmanagedType.LPWStr)] [Out] StringBuilder description, [In] int charLimit);

        /// <summary>
        /// Out IntPtr results are raw native pointers that the marshaller neither tracks nor
        /// releases.
        /// </summary>
        [PreserveSig]
        uint GetHandle([In] uint identifier, out IntPtr providerInfo);

        [PreserveSig]
        uint GetFlags(out uint identifier);

        [PreserveSig]
        uint SetFlags([In] uint validationSeverity, [In] uint validationResult);

        [PreserveSig]
        uint GetBuffer(out IntPtr ppvCOMAdmin);

        /// <summary>
        /// Without In or Out attributes, this StringBuilder is marshalled both ways by default,
        /// unlike the Out-only readers above.
        /// </summary>
        [PreserveSig]
        uint ReadTitle([MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int charLimit);

        [PreserveSig]
        uint GetStream(out IntPtr pValidationIssueList);
    }
}
