/*
 * IUnknown-only COM callback whose one message is marshalled as a null-terminated UTF-16 string.
 */
using System.Runtime.InteropServices;

namespace ComAutomation.Sinks;

[ComImport]
[ComVisible(true)]
[Guid("F1E2D3C4-B5A6-4798-8190-A2B3C4D5E6F7")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IComAutomationSink
{
    void NotifyMessage([MarshalAs(UnmanagedType.LPWStr)] string message);
}
