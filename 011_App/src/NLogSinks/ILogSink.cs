using System.Runtime.InteropServices;
using LogSeverity = pm.api.constants.LogSeverity;

namespace NLogSinks;

/// <summary>
/// Log sink that a native library is handed: it calls Write once per log line. The severity is
/// 005's, as DpcConsumers.DpcConsumer takes it. The native side's IID is not in this source, so
/// none is given here.
/// </summary>
[ComVisible(true)]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface ILogSink
{
    void Write([In, MarshalAs(UnmanagedType.U4)] LogSeverity severity, [In, MarshalAs(UnmanagedType.LPWStr)] string message);
}
