using System.Runtime.InteropServices;
using DpcCommands;
using DpcConsumers;

namespace DpcInterop.NativeDelegates
{
    /// <summary>
    /// dpc_initializeLibrary: hands the consumer to the DPC library and receives its command
    /// handler; returns the library's packed error code (none on success).
    /// </summary>
    [return: MarshalAs(UnmanagedType.Error)]
    public delegate int DpcInitializeLibrary([In][MarshalAs(UnmanagedType.Interface)] DpcConsumer consumer, [In][Out][MarshalAs(UnmanagedType.Interface)] ref IDpcCommandHandler commandHandler);

    /// <summary>
    /// dpc_finalizeLibrary: releases the DPC library; returns its packed error code.
    /// </summary>
    [return: MarshalAs(UnmanagedType.Error)]
    public delegate int DpcFinalizeLibrary();
}
