using System.Runtime.InteropServices;

namespace pm.api.interfaces
{
    /// <summary>
    /// Defines a COM interface for initializing, configuring, controlling, and releasing a Proactive Monitor Library
    /// instance.
    /// </summary>
    /// <remarks>
    /// Use the IPmLibrary interface to manage the lifecycle of a PM Library instance, including
    /// initialization with connection parameters, dynamic reconfiguration, running state management, and resource
    /// cleanup. The initialize method must be called once before any other operations. The configure method may be
    /// executed multiple times to adjust configuration settings as needed. The uninitialize method must be called only
    /// once to release resources. start and stop methods are also available to begin the communication operations.
    /// The IPmLibrary interface is designed for interop scenarios, such as communication between unmanaged native code
    /// and managed .NET applications, and can also be used in other integration contexts. Only one initialize/uninitialize cycle is supported per
    /// instance; call initialize only after a successful uninitialize if reinitialization is required.
    /// </remarks>
    [
        ComImport,
        ComVisible(true),
        Guid("504D6569-6E74-664C-6962-726172793A01"),
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown)
    ]
    public interface IPmLibrary
    {
        /// <summary>
        /// Initializes the PM Library instance for communication with the PM SDK.
        /// </summary>
        /// <param name="paramsJson">Pointer to a call-specific UTF-16 JSON string containing the consumer name (UUID-formatted GUID) of the PM SDK
        /// with which to communicate and a Logger interface pointer for logging messages. The string is NULL terminated
        /// and in little-endian format. If null, the PM SDK instance will default to a null consumer provided by
        /// PMLib. Returns S_OK when successful, or an HRESULT indicating failure.</param>
        void initialize([In, MarshalAs(UnmanagedType.LPWStr)] string paramsJson);

        /// <summary>
        /// Dynamically configures the Library instance representing a UUID-formatted GUID consumer with a new configuration.
        /// Configuration can be called before or after the consumer is started. You may call configure more than once between successive calls to initialize and
        /// uninitialize.
        /// </summary>
        /// <param name="configJson">Pointer to a call-specific UTF-16 JSON string containing the PM SDK configuration. See Protocol.md
        /// for its definition. The string is NULL terminated and in little-endian format. Returns S_OK when successful,
        /// or an HRESULT indicating failure.</param>
        void configure([In, MarshalAs(UnmanagedType.LPWStr)] string configJson);

        /// <summary>
        /// Begins communication with the PM SDK using the previously defined configuration.
        /// </summary>
        void start();

        /// <summary>
        /// Ends communication with the PM SDK.
        /// </summary>
        void stop();

        /// <summary>
        /// Releases all resources, terminates all threads used by the PM Library instance, and prepares it for garbage
        /// collection.
        /// </summary>
        /// <remarks>After calling uninitialize, the COM instance must not be used further. The
        /// COM layer will perform this when refcount reaches zero. uninitialize() may not be called more than once during the lifetime
        /// of the instance.</remarks>
        void uninitialize();
    }
}
