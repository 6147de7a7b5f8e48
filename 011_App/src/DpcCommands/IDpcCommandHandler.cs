using System.Runtime.InteropServices;

namespace DpcCommands
{
    /// <summary>
    /// The DPC library's command handler, received from dpc_initializeLibrary: initialized once
    /// with the agent's parameters, then given policy bundles (an empty bundle stops processing).
    /// Each call returns the library's packed error code (none on success).
    /// </summary>
    public interface IDpcCommandHandler
    {
        int Initialize([In][MarshalAs(UnmanagedType.LPWStr)] string paramsJson);

        int SetBundle([In][MarshalAs(UnmanagedType.LPWStr)] string bundleJson);
    }
}
