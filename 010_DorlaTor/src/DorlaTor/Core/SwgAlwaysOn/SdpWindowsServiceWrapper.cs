using System.Runtime.InteropServices;

namespace DorlaTor.Core.SwgAlwaysOn
{
    /// <summary>
    /// Declarations shared with the SWG native module.
    /// </summary>
    public static class SdpWindowsServiceWrapper
    {
        /// <summary>
        /// The status callback the SWG module calls, as a function pointer, when a command
        /// completes: the command's result code (an HRESULT).
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void SWGCallBack(int result);
    }
}
