using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using DorlaTor.Core;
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

        const uint SC_MANAGER_CONNECT = 0x0001;
        const uint SERVICE_STOP = 0x0020;
        const uint DELETE = 0x00010000;
        const uint SERVICE_CONTROL_STOP = 0x00000001;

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
            IntPtr scm = IntPtr.Zero;
            IntPtr service = IntPtr.Zero;
            try
            {
                scm = OpenSCManager(null, null, SC_MANAGER_CONNECT);
                if (scm == IntPtr.Zero)
                    throw new Win32Exception();
                service = OpenService(scm, ServiceNamePrefix + tunnelName, SERVICE_STOP | DELETE);
                if (service == IntPtr.Zero)
                    throw new Win32Exception();
                if (!DeleteService(service))
                    throw new Win32Exception();
                // A service that is already stopping refuses the control; it is removed all the
                // same once it has stopped.
                ControlService(service, SERVICE_CONTROL_STOP, out _);
                Logger.Info($"Tunnel service for '{tunnelName}' removed");
            }
            catch (Exception e)
            {
                Logger.Error(e, $"Failed to remove the tunnel service for '{tunnelName}'");
            }
            finally
            {
                if (service != IntPtr.Zero)
                    CloseServiceHandle(service);
                if (scm != IntPtr.Zero)
                    CloseServiceHandle(scm);
            }
        }

        /// <summary>
        /// Cdecl like the key pair export of the same library (TunnelKeys.KeyPair); the result is
        /// read as one byte.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]
        delegate bool TunnelServiceDelegate([MarshalAs(UnmanagedType.LPWStr)] string configFile);

        [StructLayout(LayoutKind.Sequential)]
        struct SERVICE_STATUS
        {
            public uint dwServiceType;
            public uint dwCurrentState;
            public uint dwControlsAccepted;
            public uint dwWin32ExitCode;
            public uint dwServiceSpecificExitCode;
            public uint dwCheckPoint;
            public uint dwWaitHint;
        }

        [DllImport("advapi32", EntryPoint = "OpenSCManagerW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
        static extern IntPtr OpenSCManager(string machineName, string databaseName, uint desiredAccess);

        [DllImport("advapi32", EntryPoint = "OpenServiceW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
        static extern IntPtr OpenService(IntPtr scManager, string serviceName, uint desiredAccess);

        [DllImport("advapi32", SetLastError = true, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool DeleteService(IntPtr service);

        [DllImport("advapi32", SetLastError = true, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool ControlService(IntPtr service, uint control, out SERVICE_STATUS status);

        [DllImport("advapi32", SetLastError = true, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool CloseServiceHandle(IntPtr handle);
    }
}
