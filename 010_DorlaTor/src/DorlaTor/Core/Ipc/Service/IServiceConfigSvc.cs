using System;
using System.Threading.Tasks;

namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// Service-wide settings and support data of the agent service.
/// </summary>
public interface IServiceConfigSvc
{
    Task<bool> IsReachable();

    Task SetRuntimeSettings(ServiceRuntimeSettings settings);

    Task<KillSwitchSettings> GetKillSwitchSettings();

    Task SetKillSwitchSettings(KillSwitchSettings settings);

    Task<LanBlockerSettings> GetLanBlockerSettings();

    Task SetLanBlockerSettings(LanBlockerSettings settings);

    Task SetSdpControllerAddress(string controllerAddress);

    Task SetHostAddress(string hostAddress);

    Task EnableAlwaysOn(bool enable);

    Task EnableAutoWifiSecurity(bool enable);

    Task<bool> IsAlwaysOnEnabled();

    Task<bool> IsExtensiveLogsCollectionEnabled();

    Task<bool> IsDnsLeakFixEnabled();

    Task EnableDnsLeakFix(bool enable);

    Task<bool> IsMtuDetectionEnabled();

    Task EnableMtuDetection(bool enable);

    Task SetExtensiveLogsCollection(bool enable);

    Task EnableAutorun(EnableAutorunArgs args);

    Task<string[]> CopyServiceLogs(string targetDirectory);

    Task<string[]> CopyServiceDumpFiles(string targetDirectory);

    Task DumpRunningProcesses(string targetFileName);

    Task CollectPowerSettings(string destinationDirectory);

    Task CollectServicesAndDrivers(string destinationDirectory);

    /// <summary>
    /// Raised inside the service when extensive logs collection is switched on or off.
    /// </summary>
    event EventHandler<bool> OnExtensiveLogsCollectionChanged;
}
