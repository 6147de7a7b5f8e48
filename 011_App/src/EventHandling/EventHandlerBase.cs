using System.Runtime.InteropServices;

namespace EventHandling
{
    /// <summary>
    /// The COM handler FireflyEvents.INativeRouteTable.RegisterAdapter hands to the native module;
    /// no member of it is called here. The native side's IID is not in this source, so none is
    /// given.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface EventHandlerBase
    {
    }
}
