using System;

namespace pm.api.constants
{
    /// <summary>
    /// Specifies the types of data that can be sent or received, such as network traffic or operating system
    /// information.
    /// </summary>
    /// <remarks>The PmData enumeration uses flag values, allowing multiple data types to be combined using
    /// bitwise operations as described in Proactive_Monitor_API.md "Object 6" (Start parameter (uint32)).</remarks>
    [Flags]
    public enum PmData : uint
    {
        /// <summary>
        /// Specifies the network component.
        /// </summary>
        /// <remarks>
        /// Return values reflect the configured network program; when none is configured,
        /// result fields are zeroed (see Proactive_Monitor_API.md "Object 4").
        /// </remarks>
        Network = 0x00000001,

        /// <summary>
        /// Specifies the OS component.
        /// </summary>
        Os = 0x00000002,
    }
}
