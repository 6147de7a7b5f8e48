using System.Runtime.InteropServices;

namespace SwgHosting;

/// <summary>
/// The callback object handed to the native SWG module at registration (IComCallback.Register);
/// SwgEventHandling.SwgEventHandler is it, with all its behaviour from SwgCallbackHandler. No
/// caller invokes a member of its own. The native side's IID is not in this source, so none is
/// given here.
/// </summary>
[ComVisible(true)]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface ISwgHost
{
}
