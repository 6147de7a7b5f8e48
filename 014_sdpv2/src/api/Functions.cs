/*
 * Declares delegate types for the native library's initialize and finalize exports, whose HRESULT
 * results are marshaled as errors.
 */
using System.Runtime.InteropServices;

namespace sdpv2.api
{
    public static class functions
    {
        /// <summary>
        /// Takes the consumer interface in and receives the library interface back through the ref
        /// parameter.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Error)]
        public delegate int sdpv2_initializeLibrary([In][MarshalAs(UnmanagedType.Interface)] interfaces.ISdpV2Consumer libraryConsumer, [In, Out, MarshalAs(UnmanagedType.Interface)] ref interfaces.ISdpV2Library sdpv2Library);

        [return: MarshalAs(UnmanagedType.Error)]
        public delegate int sdpv2_finalizeLibrary();
    }
}
