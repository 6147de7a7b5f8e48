using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using DorlaTor.Core.Native.Power;
using NLog;

namespace DorlaTor.Core.Native.WindowsService
{
    /// <summary>
    /// Runs a program as a Windows service of its own process through the service control
    /// dispatcher (advapi32), with callbacks for start, stop, session changes and power events
    /// (including the console display state, for which it registers when a power callback is
    /// set). Started by anything but the service control manager (from a console, or on a system
    /// without one), it runs the same callbacks in the console until Stop or Ctrl+C.
    /// </summary>
    public class WindowsService
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private const uint SERVICE_WIN32_OWN_PROCESS = 0x00000010;
        private const uint SERVICE_STOPPED = 1;
        private const uint SERVICE_START_PENDING = 2;
        private const uint SERVICE_STOP_PENDING = 3;
        private const uint SERVICE_RUNNING = 4;
        private const uint SERVICE_ACCEPT_STOP = 0x01;
        private const uint SERVICE_ACCEPT_SHUTDOWN = 0x04;
        private const uint SERVICE_ACCEPT_POWEREVENT = 0x40;
        private const uint SERVICE_ACCEPT_SESSIONCHANGE = 0x80;
        private const uint SERVICE_CONTROL_STOP = 0x01;
        private const uint SERVICE_CONTROL_INTERROGATE = 0x04;
        private const uint SERVICE_CONTROL_SHUTDOWN = 0x05;
        private const uint SERVICE_CONTROL_POWEREVENT = 0x0D;
        private const uint SERVICE_CONTROL_SESSIONCHANGE = 0x0E;
        private const int NO_ERROR = 0;
        private const int ERROR_CALL_NOT_IMPLEMENTED = 120;
        private const int ERROR_FAILED_SERVICE_CONTROLLER_CONNECT = 1063;
        private const int DEVICE_NOTIFY_SERVICE_HANDLE = 1;
        // POWERBROADCAST_SETTING: the setting's GUID, the data length, then the data.
        private const int PowerSettingDataLengthOffset = 16;
        private const int PowerSettingDataOffset = 20;

        private readonly string serviceName;
        private readonly ManualResetEventSlim stopRequested = new ManualResetEventSlim(false);
        private Action starting;
        private Action started;
        private Action stopping;
        private Action<uint, IntPtr> sessionChanged;
        private Action<uint, Guid, uint, IntPtr> powerEvent;

        // Kept in fields so the collector does not free the callbacks native code holds.
        private ServiceMainFunction serviceMain;
        private HandlerEx controlHandler;
        private IntPtr statusHandle;

        public WindowsService(string serviceName)
        {
            this.serviceName = serviceName;
        }

        public WindowsService WhenStarting(Action action)
        {
            starting = action;
            return this;
        }

        public WindowsService WhenStarted(Action action)
        {
            started = action;
            return this;
        }

        public WindowsService WhenStopping(Action action)
        {
            stopping = action;
            return this;
        }

        /// <summary>The callback gets the session change type (WTS_*) and the WTSSESSION_NOTIFICATION.</summary>
        public WindowsService WhenSessionChanged(Action<uint, IntPtr> action)
        {
            sessionChanged = action;
            return this;
        }

        /// <summary>
        /// The callback gets the power event type (PBT_*) and, for a power setting change, the
        /// setting's GUID, the length of its data and a pointer to the data (valid during the
        /// call only).
        /// </summary>
        public WindowsService WhenPowerEvent(Action<uint, Guid, uint, IntPtr> action)
        {
            powerEvent = action;
            return this;
        }

        /// <summary>Blocks until the service has stopped; false when it could not run.</summary>
        public bool Run()
        {
            if (!OperatingSystem.IsWindows())
            {
                return RunInConsole();
            }

            serviceMain = ServiceMain;
            var table = new[]
            {
                new SERVICE_TABLE_ENTRY { lpServiceName = serviceName, lpServiceProc = Marshal.GetFunctionPointerForDelegate(serviceMain) },
                new SERVICE_TABLE_ENTRY(),
            };
            if (StartServiceCtrlDispatcher(table))
            {
                return true;
            }

            int error = Marshal.GetLastWin32Error();
            if (error == ERROR_FAILED_SERVICE_CONTROLLER_CONNECT)
            {
                return RunInConsole();
            }

            Logger.Error(new Win32Exception(error), $"Service {serviceName}: the service control dispatcher did not start");
            return false;
        }

        public void Stop()
        {
            Logger.Info($"Service {serviceName}: stop requested");
            stopRequested.Set();
        }

        private bool RunInConsole()
        {
            Logger.Info($"Service {serviceName}: not started by the service control manager, running in the console");
            ConsoleCancelEventHandler onCancel = (sender, e) =>
            {
                e.Cancel = true;
                Stop();
            };
            Console.CancelKeyPress += onCancel;
            try
            {
                starting?.Invoke();
                started?.Invoke();
                stopRequested.Wait();
                stopping?.Invoke();
                return true;
            }
            finally
            {
                Console.CancelKeyPress -= onCancel;
            }
        }

        private void ServiceMain(int argc, IntPtr argv)
        {
            controlHandler = ControlHandler;
            statusHandle = RegisterServiceCtrlHandlerEx(serviceName, controlHandler, IntPtr.Zero);
            if (statusHandle == IntPtr.Zero)
            {
                Logger.Error(new Win32Exception(Marshal.GetLastWin32Error()), $"Service {serviceName}: cannot register the control handler");
                return;
            }

            SetState(SERVICE_START_PENDING, 0);
            try
            {
                if (powerEvent != null)
                {
                    Guid setting = PowerSettingsNotifications.GUID_CONSOLE_DISPLAY_STATE;
                    if (RegisterPowerSettingNotification(statusHandle, ref setting, DEVICE_NOTIFY_SERVICE_HANDLE) == IntPtr.Zero)
                    {
                        Logger.Warn(new Win32Exception(Marshal.GetLastWin32Error()), $"Service {serviceName}: cannot register for display state notifications");
                    }
                }

                starting?.Invoke();
                SetState(SERVICE_RUNNING, SERVICE_ACCEPT_STOP | SERVICE_ACCEPT_SHUTDOWN
                    | (powerEvent != null ? SERVICE_ACCEPT_POWEREVENT : 0)
                    | (sessionChanged != null ? SERVICE_ACCEPT_SESSIONCHANGE : 0));
                started?.Invoke();

                stopRequested.Wait();
                SetState(SERVICE_STOP_PENDING, 0);
                stopping?.Invoke();
            }
            catch (Exception e)
            {
                Logger.Error(e, $"Service {serviceName} failed");
            }
            finally
            {
                SetState(SERVICE_STOPPED, 0);
            }
        }

        private int ControlHandler(uint control, uint eventType, IntPtr eventData, IntPtr context)
        {
            try
            {
                switch (control)
                {
                    case SERVICE_CONTROL_STOP:
                    case SERVICE_CONTROL_SHUTDOWN:
                        Stop();
                        return NO_ERROR;
                    case SERVICE_CONTROL_INTERROGATE:
                        return NO_ERROR;
                    case SERVICE_CONTROL_SESSIONCHANGE:
                        sessionChanged?.Invoke(eventType, eventData);
                        return NO_ERROR;
                    case SERVICE_CONTROL_POWEREVENT:
                        if (eventType.ToPowerBroadcastType() == PBT_POWER_BROADCAST_TYPE.PBT_POWERSETTINGCHANGE && eventData != IntPtr.Zero)
                        {
                            var setting = Marshal.PtrToStructure<Guid>(eventData);
                            uint length = (uint)Marshal.ReadInt32(eventData, PowerSettingDataLengthOffset);
                            powerEvent?.Invoke(eventType, setting, length, eventData + PowerSettingDataOffset);
                        }
                        else
                        {
                            powerEvent?.Invoke(eventType, Guid.Empty, 0, IntPtr.Zero);
                        }
                        return NO_ERROR;
                    default:
                        return ERROR_CALL_NOT_IMPLEMENTED;
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, $"Service {serviceName}: control {control} failed");
                return NO_ERROR;
            }
        }

        private void SetState(uint state, uint controlsAccepted)
        {
            var status = new SERVICE_STATUS
            {
                dwServiceType = SERVICE_WIN32_OWN_PROCESS,
                dwCurrentState = state,
                dwControlsAccepted = controlsAccepted,
                dwWaitHint = state == SERVICE_START_PENDING || state == SERVICE_STOP_PENDING ? 30000u : 0u,
            };
            if (!SetServiceStatus(statusHandle, ref status))
            {
                Logger.Warn(new Win32Exception(Marshal.GetLastWin32Error()), $"Service {serviceName}: cannot report state {state}");
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate void ServiceMainFunction(int argc, IntPtr argv);

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate int HandlerEx(uint control, uint eventType, IntPtr eventData, IntPtr context);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SERVICE_TABLE_ENTRY
        {
            public string lpServiceName;
            public IntPtr lpServiceProc;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SERVICE_STATUS
        {
            public uint dwServiceType;
            public uint dwCurrentState;
            public uint dwControlsAccepted;
            public uint dwWin32ExitCode;
            public uint dwServiceSpecificExitCode;
            public uint dwCheckPoint;
            public uint dwWaitHint;
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "StartServiceCtrlDispatcherW")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool StartServiceCtrlDispatcher(SERVICE_TABLE_ENTRY[] serviceTable);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "RegisterServiceCtrlHandlerExW")]
        private static extern IntPtr RegisterServiceCtrlHandlerEx(string serviceName, HandlerEx handler, IntPtr context);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetServiceStatus(IntPtr statusHandle, ref SERVICE_STATUS status);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr RegisterPowerSettingNotification(IntPtr recipient, ref Guid powerSettingGuid, int flags);
    }
}
