using System;
using System.Runtime.InteropServices;
using SwgErrors;

namespace DorlaTor.Core.SwgAlwaysOn
{
    /// <summary>
    /// Declarations shared with the SWG native module: the results a managed object hands back to
    /// it, and the exception that carries one through COM (its HResult is what the module sees).
    /// </summary>
    public static class SdpWindowsServiceWrapper
    {
        public enum Result
        {
            SWG_SUCCESS = SwgHResults.SWG_S_OK,

            /// <summary>E_BOUNDS, as StringEnumeration/StringEnumerator.cs answers past the last item.</summary>
            SWG_S_ENUM_NO_MORE = unchecked((int)0x8000000B),

            SWG_E_MEMORY_BLOCK_TOO_SMALL = SwgHResults.SWG_E_BUFFER_TOO_SMALL
        }

        public static class Marshal
        {
            /// <summary>The exception to throw back to the module for a result.</summary>
            public static Exception ThrowExceptionForHR(Result result)
            {
                return new COMException(result.ToString(), (int)result);
            }
        }
    }
}
