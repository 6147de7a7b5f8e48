using System;
using System.Runtime.InteropServices;

namespace DorlaTor.Core.Misc
{
    /// <summary>
    /// The service control manager's values and the advapi32 calls that .NET's ServiceController
    /// does not offer (create, delete, change the configuration, recovery actions, security).
    /// Windows only: on another system every call fails.
    /// </summary>
    public static class ServiceAPIHelper
    {
        // The callers of the different programs spell the same Win32 values in several ways;
        // each spelling stands here as another name of the one value.
        public enum ServiceType : uint
        {
            KernelDriver = 0x00000001,
            Win32OwnProcess = 0x00000010,
            SERVICE_WIN32_OWN_PROCESS = Win32OwnProcess,
            ServiceWin32OwnProcess = Win32OwnProcess,
            OwnProcess = Win32OwnProcess,
        }

        public enum ServiceStartType : uint
        {
            SystemStart = 0x00000001,
            AutoStart = 0x00000002,
            DemandStart = 0x00000003,
            Disabled = 0x00000004,
            SERVICE_AUTO_START = AutoStart,
            SERVICE_DEMAND_START = DemandStart,
            ServiceAutoStart = AutoStart,
            Auto = AutoStart,
            ServiceDisabled = Disabled,
        }

        public enum ServiceError : uint
        {
            Normal = 0x00000001,
            SERVICE_ERROR_NORMAL = Normal,
            ErrorNormal = Normal,
        }

        public enum ServiceState
        {
            Stopped = 0x00000001,
            StartPending = 0x00000002,
            StopPending = 0x00000003,
            Running = 0x00000004,
            SERVICE_STOPPED = Stopped,
            SERVICE_STOP_PENDING = StopPending,
            SERVICE_RUNNING = Running,
            Started = Running,
            // A service that the recovery actions restart shows StartPending first.
            PendingRun = StartPending,
            AutoRestartPending = StartPending,
            RunningRestart = StartPending,
        }

        [Flags]
        public enum ServiceAccessRights : uint
        {
            Start = 0x0010,
            START = Start,
            SERVICE_START = Start,
            ServiceStart = Start,
        }

        internal const uint SC_MANAGER_CONNECT = 0x0001;
        internal const uint SC_MANAGER_CREATE_SERVICE = 0x0002;
        internal const uint SERVICE_QUERY_CONFIG = 0x0001;
        internal const uint SERVICE_CHANGE_CONFIG = 0x0002;
        internal const uint SERVICE_START_ACCESS = 0x0010;
        internal const uint DELETE = 0x00010000;
        internal const uint READ_CONTROL = 0x00020000;
        internal const uint WRITE_DAC = 0x00040000;
        internal const uint SERVICE_NO_CHANGE = 0xFFFFFFFF;
        internal const int SERVICE_CONFIG_DESCRIPTION = 1;
        internal const int SERVICE_CONFIG_FAILURE_ACTIONS = 2;
        internal const int DACL_SECURITY_INFORMATION = 0x00000004;
        internal const int ERROR_INSUFFICIENT_BUFFER = 122;
        internal const int ERROR_SERVICE_DOES_NOT_EXIST = 1060;
        internal const int ERROR_SERVICE_EXISTS = 1073;

        internal enum SC_ACTION_TYPE : uint
        {
            None = 0,
            Restart = 1,
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct SC_ACTION
        {
            public SC_ACTION_TYPE Type;
            public uint Delay;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct SERVICE_FAILURE_ACTIONS
        {
            public uint dwResetPeriod;
            public string lpRebootMsg;
            public string lpCommand;
            public uint cActions;
            public IntPtr lpsaActions;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct SERVICE_DESCRIPTION
        {
            public string lpDescription;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct QUERY_SERVICE_CONFIG
        {
            public uint dwServiceType;
            public uint dwStartType;
            public uint dwErrorControl;
            public string lpBinaryPathName;
            public string lpLoadOrderGroup;
            public uint dwTagId;
            public string lpDependencies;
            public string lpServiceStartName;
            public string lpDisplayName;
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern IntPtr OpenSCManager(string machineName, string databaseName, uint desiredAccess);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern IntPtr OpenService(IntPtr scManager, string serviceName, uint desiredAccess);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern IntPtr CreateService(IntPtr scManager, string serviceName, string displayName,
            uint desiredAccess, ServiceType serviceType, ServiceStartType startType, ServiceError errorControl,
            string binaryPathName, string loadOrderGroup, IntPtr tagId, string dependencies,
            string serviceStartName, string password);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool DeleteService(IntPtr service);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool CloseServiceHandle(IntPtr handle);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool ChangeServiceConfig(IntPtr service, uint serviceType, uint startType,
            uint errorControl, string binaryPathName, string loadOrderGroup, IntPtr tagId, string dependencies,
            string serviceStartName, string password, string displayName);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "ChangeServiceConfig2W")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool ChangeServiceConfig2(IntPtr service, int infoLevel, ref SERVICE_FAILURE_ACTIONS info);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "ChangeServiceConfig2W")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool ChangeServiceConfig2(IntPtr service, int infoLevel, ref SERVICE_DESCRIPTION info);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "QueryServiceConfigW")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool QueryServiceConfig(IntPtr service, IntPtr buffer, int bufferSize, out int bytesNeeded);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool QueryServiceObjectSecurity(IntPtr service, int securityInformation,
            byte[] securityDescriptor, int bufferSize, out int bytesNeeded);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool SetServiceObjectSecurity(IntPtr service, int securityInformation, byte[] securityDescriptor);
    }
}
