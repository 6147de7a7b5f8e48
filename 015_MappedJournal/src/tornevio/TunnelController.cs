using System;
using System.IO;
using System.Runtime.InteropServices;
using DorlaTor.Core;
using DorlaTor.Core.Misc;
using NLog;
using tornevio.library_loader;

namespace tornevio
{
    /// <summary>
    /// Runs one tunnel in this service process through tunnel.dll and removes the tunnel's service
    /// when the agent that installed it has gone.
    /// </summary>
    public static class TunnelController
    {
        static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Kept in a static field while the tunnel runs, so the loader's finalizer cannot free
        /// tunnel.dll under the running service.
        /// </summary>
        static LibraryLoader Loader;

        /// <summary>
        /// The agent installs each tunnel as the service "WireGuardTunnel$&lt;tunnel name&gt;"
        /// (011 WireGuardTunnelManager.GetServiceName).
        /// </summary>
        const string ServiceNamePrefix = "WireGuardTunnel$";

        /// <summary>
        /// Pipe on which the agent reads the tunnel's log lines; the agent's side
        /// (WgHost.Tunnel.Service.PipeName) must give the same name. Same pattern as
        /// DorlaTorProcess.MainPipeName and VpnHostPipeName.
        /// </summary>
        public static string GetPipeName()
        {
            return DorlaTorProcess.ProductName + "_wghost_pipe";
        }

        /// <summary>
        /// Runs the tunnel service of tunnel.dll on the configuration file and returns when the
        /// service stops. tunnel.dll is loaded here, not in a static constructor, so GetPipeName and
        /// MarkTunnelAsPresent work where it cannot be loaded; a load failure throws to the caller.
        /// </summary>
        public static void Run(string configFile)
        {
            Loader = new LibraryLoader(Path.Combine(AppContext.BaseDirectory, "tunnel.dll"), Logger);
            var tunnelService = Loader.LoadFunction<TunnelServiceDelegate>("WireGuardTunnelService");
            if (!tunnelService(configFile))
            {
                Logger.Error($"WireGuardTunnelService failed for {configFile}");
            }
        }

        /// <summary>
        /// A tunnel is present while its service is installed; the agent installs it. When it is
        /// marked as not present (the agent has exited), its service is marked for deletion and
        /// told to stop, which ends Run. The caller runs this in a finally block, so failures are
        /// logged here, not thrown.
        /// </summary>
        public static void MarkTunnelAsPresent(string tunnelName, bool present)
        {
            if (present)
            {
                return;
            }
            string serviceName = ServiceNamePrefix + tunnelName;
            // Deletion is marked first; the stop then ends Run, and the service is removed once it
            // has stopped. Both helpers log their own failures and return false.
            bool deleted = ServiceHelper.DeleteService(serviceName);
            ServiceHelper.StopServiceByName(serviceName);
            Logger.Info($"Tunnel service for '{tunnelName}' removed: {deleted}");
        }

        /// <summary>
        /// Cdecl like the key pair export of the same library (TunnelKeys.KeyPair); the result is
        /// read as one byte.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        delegate bool TunnelServiceDelegate([MarshalAs(UnmanagedType.LPWStr)] string configFile);
    }
}
