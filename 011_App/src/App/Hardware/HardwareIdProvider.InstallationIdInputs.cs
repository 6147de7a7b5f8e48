using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace App.Hardware;

public partial class HardwareIdProvider
{
    /// <summary>
    /// The values the installation id is generated from: the CPU id on x64, the system UUID
    /// otherwise, and the baseboard and BIOS serial numbers, as the installation id log line names
    /// them.
    /// </summary>
    public object GetInstallationIdInputs()
    {
        var inputs = new Dictionary<string, string>();
        if (RuntimeInformation.ProcessArchitecture == Architecture.X64)
        {
            inputs["cpu_id"] = GetCpuId();
        }
        else
        {
            inputs["system_uuid"] = GetUuid();
        }
        inputs["baseboard_serial_number"] = GetBaseboardSerial();
        inputs["bios_serial_number"] = GetBiosSerial();
        return inputs;
    }
}
