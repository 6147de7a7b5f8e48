using System;
using System.Runtime.InteropServices;

namespace NetCfg
{
    /// <summary>
    /// COM interfaces of the Windows network configuration object (netcfgx.h) that NetCfgHelper
    /// uses to bind and unbind a protocol on an adapter. Methods keep the interfaces' vtable order;
    /// the ones NetCfgHelper does not call stand only as slots.
    /// </summary>
    public static class NetCfgInterop
    {
        [ComImport]
        [Guid("C0E8AE93-306E-11D1-AACF-00805FC1270E")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface INetCfg
        {
            [PreserveSig] int Initialize(IntPtr pvReserved);
            [PreserveSig] int Uninitialize();
            [PreserveSig] int Apply();
            [PreserveSig] int Cancel();
            [PreserveSig] int EnumComponents(in Guid pguidClass, out IEnumNetCfgComponent ppenumComponent);
            [PreserveSig] int FindComponent([MarshalAs(UnmanagedType.LPWStr)] string pszwInfId, out INetCfgComponent pComponent);
            [PreserveSig] int QueryNetCfgClass(in Guid pguidClass, in Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppvObject);
        }

        [ComImport]
        [Guid("C0E8AE9F-306E-11D1-AACF-00805FC1270E")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface INetCfgLock
        {
            /// <summary>
            /// S_FALSE when another client holds the lock; its description comes back in
            /// ppszwClientDescription, to be freed with CoTaskMemFree.
            /// </summary>
            [PreserveSig] int AcquireWriteLock(uint cmsTimeout, [MarshalAs(UnmanagedType.LPWStr)] string pszwClientDescription, out IntPtr ppszwClientDescription);
            [PreserveSig] int ReleaseWriteLock();
            [PreserveSig] int IsWriteLocked(out IntPtr ppszwClientDescription);
        }

        [ComImport]
        [Guid("C0E8AE92-306E-11D1-AACF-00805FC1270E")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IEnumNetCfgComponent
        {
            [PreserveSig] int Next(uint celt, out INetCfgComponent rgelt, out uint pceltFetched);
            [PreserveSig] int Skip(uint celt);
            [PreserveSig] int Reset();
            [PreserveSig] int Clone(out IEnumNetCfgComponent ppenum);
        }

        [ComImport]
        [Guid("C0E8AE99-306E-11D1-AACF-00805FC1270E")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface INetCfgComponent
        {
            [PreserveSig] int GetDisplayName([MarshalAs(UnmanagedType.LPWStr)] out string ppszwDisplayName);
            [PreserveSig] int SetDisplayName([MarshalAs(UnmanagedType.LPWStr)] string pszwDisplayName);
            [PreserveSig] int GetHelpText([MarshalAs(UnmanagedType.LPWStr)] out string pszwHelpText);
            [PreserveSig] int GetId([MarshalAs(UnmanagedType.LPWStr)] out string ppszwId);
            [PreserveSig] int GetCharacteristics(out uint pdwCharacteristics);
            [PreserveSig] int GetInstanceGuid(out Guid pGuid);
            [PreserveSig] int GetPnpDevNodeId([MarshalAs(UnmanagedType.LPWStr)] out string ppszwDevNodeId);
            [PreserveSig] int GetClassGuid(out Guid pGuid);
            [PreserveSig] int GetBindName([MarshalAs(UnmanagedType.LPWStr)] out string ppszwBindName);
        }

        [ComImport]
        [Guid("C0E8AE9E-306E-11D1-AACF-00805FC1270E")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface INetCfgComponentBindings
        {
            [PreserveSig] int BindTo(INetCfgComponent pnccItem);
            [PreserveSig] int UnbindFrom(INetCfgComponent pnccItem);
        }
    }
}
