using System.Runtime.InteropServices;

namespace sdpv2.api.interfaces
{
    /// <summary>
    /// Interface to consume SDPv2 library functionalities.
    /// </summary>
    [ComImport]
    [Guid("53445076-3269-6E74-6610-50E3EF2F9F05")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface ISdpV2Library
    {
        /// <summary>
        /// Initializes and loads the library.
        /// </summary>
        /// <param name="paramsJson">Options in JSON format for initializing the library.</param>
        void initialize([In, MarshalAs(UnmanagedType.LPWStr)] string paramsJson);

        /// <summary>
        /// Uninitializes and removes the library.
        /// </summary>
        void uninitialize();

        /// <summary>
        /// Connect to the SDPv2 service, using the optional connection parameters.
        /// </summary>
        /// <param name="paramsJson">Connection parameters in JSON format.</param>
        void connect([In, MarshalAs(UnmanagedType.LPWStr)] string paramsJson);

        /// <summary>
        /// Disconnects from the SDPv2 service.
        /// </summary>
        void disconnect();

        /// <summary>
        /// Reconnect to the SDPv2 service, using the optional connection parameters.
        /// </summary>
        /// <param name="paramsJson">Connection parameters in JSON format.</param>
        void reconnect([In, Optional, MarshalAs(UnmanagedType.LPWStr)] string? paramsJson);
    }
}
