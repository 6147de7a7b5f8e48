using System;
using Microsoft.Win32;

namespace DorlaTor
{
    /// <summary>
    /// A line about the processor for the start of each log: its name and the number of logical
    /// processors.
    /// </summary>
    public static class CpuInfo
    {
        public static string GetInfoDescription()
        {
            string name;
            try
            {
                name = Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", null) as string;
            }
            catch (Exception)
            {
                name = null;
            }

            return $"CPU = {name?.Trim() ?? "unknown"}, logical processors = {Environment.ProcessorCount}";
        }
    }
}
