using System;
using System.Runtime.InteropServices;

namespace ComInterop;

/// <summary>
/// COM interface declarations; each Guid and the order of methods inside an interface must match
/// the native vtable, so reordering or inserting methods breaks calls.
/// </summary>
public static class ComInterop2
{
    /// <summary>
    /// Every method returns the COM HRESULT as an int instead of throwing, so callers must check it
    /// themselves.
    /// </summary>
    [Guid("C0E8AE96-306E-11D1-AACF-00805FC1270E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IComStorageNode
    {
        int SetParent(IComStorageNode node);

        int AddSibling(IComStorageNode node);

        int Commit();

        int SetDirty(bool dirty);

        int GetTitle([MarshalAs(UnmanagedType.LPWStr)] out string title);

        int GetSibling(out IComStorageNode sibling);

        int GetState(out int state);

        int GetEnumerator(out IComVariantEnumerator enumerator);
    }

    [Guid("C0E8AE91-306E-11D1-AACF-00805FC1270E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IComEnumerator
    {
        /// <summary>
        /// Fetched reports how many items really came back, which may be fewer than count at the
        /// end of the sequence.
        /// </summary>
        int Next(int count, [MarshalAs(UnmanagedType.IUnknown)] out object item, out int fetched);

        int Skip(int count);

        int Reset();

        int Clone(out IComEnumerator clone);
    }

    [Guid("C0E8AE92-306E-11D1-AACF-00805FC1270E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IComIndexedEnumerator
    {
        int NextIndexed(uint count, out IComStringStore item, out uint fetched);

        int SkipIndexed(uint count);

        int Reset();

        /// <summary>
        /// Takes the clone by ref, unlike Clone on the other enumerators.
        /// </summary>
        int CloneIndexed(ref IComIndexedEnumerator clone);
    }

    [Guid("C0E8AE90-306E-11D1-AACF-00805FC1270E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IComVariantEnumerator
    {
        int Next(int count, [MarshalAs(UnmanagedType.IUnknown)] out object item, out int fetched);

        int Skip(int count);

        int Reset();

        /// <summary>
        /// Here the clone is an input parameter, not an out value, which differs from
        /// IComEnumerator.
        /// </summary>
        int Clone(IComVariantEnumerator clone);
    }

    [Guid("C0E8AE99-306E-11D1-AACF-00805FC1270E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IComStringStore
    {
        int GetName([MarshalAs(UnmanagedType.LPWStr)] out string name);

        int SetName([MarshalAs(UnmanagedType.LPWStr)] string name);

        int GetDescription([MarshalAs(UnmanagedType.LPWStr)] out string description);

        int GetPath([MarshalAs(UnmanagedType.LPWStr)] out string path);

        int GetFlags(out uint flags);

        int GetClassId(out Guid classId);

        int GetVersion([MarshalAs(UnmanagedType.LPWStr)] out string version);

        int GetTypeId(out Guid typeId);

        int GetAlias([MarshalAs(UnmanagedType.LPWStr)] out string alias);

        int GetCount(out uint count);

        int GetHandle(out IntPtr handle);

        /// <summary>
        /// Raw pointer copy of size bytes; both pointers must stay valid for that many bytes for
        /// the length of the call.
        /// </summary>
        int Copy(IntPtr source, uint size, IntPtr destination);
    }

    [Guid("C0E8AE9E-306E-11D1-AACF-00805FC1270E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IComTreeNode
    {
        int AppendChild(IComStringStore child);

        int RemoveChild(IComStringStore child);

        int SetValue(uint index, [MarshalAs(UnmanagedType.LPWStr)] string value);

        int InsertBefore(IComStringStore child);

        int InsertAfter(IComStringStore child);

        int GetChildEnumerator(uint flags, out IComEnumerator enumerator);

        int Compare(IComStorageNode first, IComStorageNode second);

        int Exchange(IComStorageNode first, IComStorageNode second);
    }

    [Guid("C0E8AE9F-306E-11D1-AACF-00805FC1270E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IComBufferHandle
    {
        /// <summary>
        /// The returned buffer pointer is unmanaged memory handed back to the caller.
        /// </summary>
        int Allocate(uint size, [MarshalAs(UnmanagedType.LPWStr)] string name, out IntPtr buffer);

        int Release();

        int GetBuffer(out IntPtr buffer);
    }

    [Guid("C0E8AE93-306E-11D1-AACF-00805FC1270E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IComObjectBroker
    {
        /// <summary>
        /// Attach and Detach, and Lock and Unlock, are meant to be used in pairs.
        /// </summary>
        int Attach(IntPtr handle);

        int Detach();

        int Lock();

        int Unlock();

        int CreateEnumerator([MarshalAs(UnmanagedType.LPStruct)] Guid category, out IComIndexedEnumerator enumerator);

        int Lookup([MarshalAs(UnmanagedType.LPWStr)] string name, out IComStringStore store);

        int CreateInstance(Guid classId, Guid interfaceId, [MarshalAs(UnmanagedType.IUnknown)] out object instance);
    }
}
