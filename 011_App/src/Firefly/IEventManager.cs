using System.Runtime.InteropServices;

namespace Firefly
{
    /// <summary>
    /// An events manager of the native module: RegisterEventCallback registers the event callback,
    /// UnregisterEventCallback unregisters it. The native side's IID is not in this source, so none is given here.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEventManager
    {
        void RegisterEventCallback([In][MarshalAs(UnmanagedType.Interface)] IFireflyHost callback);

        void UnregisterEventCallback();
    }

    /// <summary>
    /// The UI events manager of the native module; same register/unregister calls as IEventManager.
    /// The native side's IID is not in this source, so none is given here.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IUiEventManager : IEventManager
    {
    }
}
