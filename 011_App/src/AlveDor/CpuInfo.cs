using System;
using System.Runtime.InteropServices;

namespace AlveDor
{
    /// <summary>
    /// The processor line of the start-up log.
    /// </summary>
    internal static class CpuInfo
    {
        public static string GetInfoDescription()
        {
            return $"CPU: {RuntimeInformation.ProcessArchitecture} process on {RuntimeInformation.OSArchitecture} OS, {System.Environment.ProcessorCount} logical processors";
        }
    }
}
