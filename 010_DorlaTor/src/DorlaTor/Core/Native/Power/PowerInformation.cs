using System;
using System.Runtime.InteropServices;
using NLog;

namespace DorlaTor.Core.Native.Power
{
    /// <summary>
    /// The machine's power capabilities (GetPwrCapabilities), logged once so a log tells whether
    /// the machine sleeps through modern standby or S3 (powrprof.dll, Windows only).
    /// </summary>
    public static class PowerInformation
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>The leading fields of SYSTEM_POWER_CAPABILITIES (76 bytes in all).</summary>
        [StructLayout(LayoutKind.Sequential, Size = 76)]
        private struct SYSTEM_POWER_CAPABILITIES
        {
            public byte PowerButtonPresent;
            public byte SleepButtonPresent;
            public byte LidPresent;
            public byte SystemS1;
            public byte SystemS2;
            public byte SystemS3;
            public byte SystemS4;
            public byte SystemS5;
            public byte HiberFilePresent;
            public byte FullWake;
            public byte VideoDimPresent;
            public byte ApmPresent;
            public byte UpsPresent;
            public byte ThermalControl;
            public byte ProcessorThrottle;
            public byte ProcessorMinThrottle;
            public byte ProcessorMaxThrottle;
            public byte FastSystemS4;
            public byte Hiberboot;
            public byte WakeAlarmPresent;
            public byte AoAc;
            public byte DiskSpinDown;
            public byte HiberFileType;
            public byte AoAcConnectivitySupported;
        }

        [DllImport("powrprof.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool GetPwrCapabilities(out SYSTEM_POWER_CAPABILITIES capabilities);

        public static void LogPowerCapabilities()
        {
            if (!GetPwrCapabilities(out var capabilities))
            {
                Logger.Warn($"Power capabilities: GetPwrCapabilities failed, error {Marshal.GetLastWin32Error()}");
                return;
            }

            Logger.Info($"Power capabilities: modern standby (AoAc)={capabilities.AoAc != 0}, " +
                $"AoAc connectivity={capabilities.AoAcConnectivitySupported != 0}, S3={capabilities.SystemS3 != 0}, " +
                $"S4={capabilities.SystemS4 != 0}, hibernation file={capabilities.HiberFilePresent != 0}, " +
                $"fast startup={capabilities.Hiberboot != 0}, lid={capabilities.LidPresent != 0}");
        }
    }
}
