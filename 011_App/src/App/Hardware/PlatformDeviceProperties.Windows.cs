/*
 * Reads machine identifiers (installation ID, CPU ID, system UUID, baseboard serial, BIOS serial)
 * by calling native exports of SysIdUtils.dll through P/Invoke. Each public getter calls one
 * matching extern declaration and returns its string unchanged. Every import uses the Cdecl
 * calling convention and receives a BSTR that the marshaler turns into a managed string. Only the
 * CPU ID getter checks its value; it logs an error when that value is null or empty but still
 * returns it.
 */
using System.Runtime.InteropServices;
using NLog;
using DeviceIdentity;

namespace App.Hardware
{
    public class PlatformDeviceProperties : ProviderBase
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The BStr return marshaling copies the native BSTR into a managed string and frees the
        /// native one, so no caller has to release memory.
        /// </summary>
        [DllImport("SysIdUtils.dll", EntryPoint = "GenerateInstallationId", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.BStr)]
        private static extern string NativeGenerateInstallationId();

        public string GetInstallationId()
        {
            // Whatever the native export returns is passed straight through, including null or
            // empty, with nothing logged.
            var installationId = NativeGenerateInstallationId();
            return installationId;
        }

        [DllImport("SysIdUtils.dll", EntryPoint = "GetX64CpuId", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.BStr)]
        private static extern string NativeGetX64CpuId();

        public string GetCpuId()
        {
            var x64CpuId = NativeGetX64CpuId();
            // A null or empty ID is only logged; the caller still receives it and has to handle
            // it.
            if (string.IsNullOrEmpty(x64CpuId))
            {
                Logger.Error("X64 CPU ID is empty");
            }
            return x64CpuId;
        }

        [DllImport("SysIdUtils.dll", EntryPoint = "GetSystemUUID", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.BStr)]
        private static extern string NativeGetSystemUuid();

        public string GetSystemUuid()
        {
            var systemUuid = NativeGetSystemUuid();
            return systemUuid;
        }

        [DllImport("SysIdUtils.dll", EntryPoint = "GetBaseboardSerialNumber", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.BStr)]
        private static extern string NativeGetBaseboardSerialNumber();

        public string GetBaseboardSerial()
        {
            var baseboardSerial = NativeGetBaseboardSerialNumber();
            return baseboardSerial;
        }

        [DllImport("SysIdUtils.dll", EntryPoint = "GetBiosSerialNumber", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.BStr)]
        private static extern string NativeGetBiosSerialNumber();

        public string GetBiosSerial()
        {
            var biosSerial = NativeGetBiosSerialNumber();
            return biosSerial;
        }
    }
}
