/*
 * Static P/Invoke bindings to stdcall exports of swglib.dll, each returning an int status.
 * GetModule uses DllImport so the runtime marshals a COM interface by reference. The others use
 * source-generated LibraryImport, which requires the class to be partial.
 */
using System;
using System.Runtime.InteropServices;

namespace SwgNative;

public static partial class NativeLibrary
{
    /// <summary>
    /// The module is passed by reference so the native side can fill it in: it comes back as the
    /// module's COM interface.
    /// </summary>
    [DllImport("swglib.dll", EntryPoint = "Swg_GetModule", CallingConvention = CallingConvention.StdCall)]
    public static extern int GetModule([MarshalAs(UnmanagedType.Interface)] ref ComBridge.Handlers.IComCallback moduleInfo);

    /// <summary>
    /// LibraryImport has no CallingConvention property, so stdcall is set through
    /// UnmanagedCallConv. If the pointer comes from a delegate, keep that delegate reachable until
    /// it is unregistered.
    /// </summary>
    [LibraryImport("swglib.dll", EntryPoint = "Swg_RegisterDebugLogCallback")]
    [UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvStdcall)])]
    public static partial int RegisterDebugLogCallback(IntPtr callback);

    [LibraryImport("swglib.dll", EntryPoint = "Swg_UnregisterDebugLogCallback")]
    [UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvStdcall)])]
    public static partial int UnregisterDebugLogCallback();

    [LibraryImport("swglib.dll", EntryPoint = "Swg_InitializeLibrary")]
    [UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvStdcall)])]
    public static partial int InitializeLibrary();

    [LibraryImport("swglib.dll", EntryPoint = "Swg_FinalizeLibrary")]
    [UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvStdcall)])]
    public static partial int FinalizeLibrary();

    /// <summary>
    /// The byte array is passed as a pointer to its first element and bufferSize by reference, so
    /// native code can read and update the size.
    /// </summary>
    [LibraryImport("swglib.dll", EntryPoint = "Swg_GetLibVersion")]
    [UnmanagedCallConv(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvStdcall)])]
    public static partial int GetLibVersion(
        [MarshalAs(UnmanagedType.LPWStr)] string libraryPath,
        [MarshalAs(UnmanagedType.LPArray)] byte[] versionBuffer,
        ref uint bufferSize);
}
