using System.Runtime.InteropServices;

namespace CompletionCallbacks;

/// <summary>
/// The one-shot completion callback the native modules' operations take (paramsJson, callback,
/// handle): the module calls OnCompleted once with the operation's HRESULT. The native side's IID
/// is not in this source, so none is given here.
/// </summary>
[ComVisible(true)]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface ICompletionCallback
{
    void OnCompleted([In][MarshalAs(UnmanagedType.U4)] int result);
}
