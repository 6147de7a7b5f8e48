using System;
using DorlaTor.Core;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Misc;
using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.Core.EventReporters;
using DorlaTor.Service;
using Newtonsoft.Json;
using System.Threading.Tasks;
using DorlaTor.Core.Extensions;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using DnsLeakFix;
using EventReporting;
using KillSwitch;
using LanIsolation;
using NetworkBlocking;
using RuntimeSettingsEvents;
using WifiIpcService;

namespace ServiceConfiguration;

/// <summary>
/// IPC service implementation exposed by the VPN background service.
/// Handles UI configuration changes (DNS resolvers, templates, kill switch,
/// LAN blocker, always-on), log collection and SDP controller updates.
/// </summary>
public class ServiceConfigService : IServiceConfigSvc
{
    public static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    // Injected services used to enforce persisted settings at runtime.
    private readonly KillSwitchManager _killSwitchManager;
    private readonly LanBlockerController _lanBlockerController;
    private readonly DnsLeakFixer _dnsLeakFixer;
    private readonly INetworkBlocker _networkBlocker;
    private readonly WifiSvcHandler _wifiSvcHandler;
    private readonly EventReporterBase _eventReporter;

    /// <summary>
    /// Raised when UI pushes new runtime settings (DNS resolvers, templates).
    /// </summary>
    private event EventHandler<RuntimeSettingsChangedArgs>? OnRuntimeSettingsChange;
    /// <summary>
    /// Raised when extensive log collection is toggled via IPC.
    /// </summary>
    public event EventHandler<bool>? OnExtensiveLogsCollectionChanged;

    public void AddRuntimeSettingsChangedHandler(EventHandler<RuntimeSettingsChangedArgs> handler)
    {
        OnRuntimeSettingsChange += handler;
    }

    public void RemoveRuntimeSettingsChangedHandler(EventHandler<RuntimeSettingsChangedArgs> handler)
    {
        OnRuntimeSettingsChange -= handler;
    }

    /// <summary>
    /// Wires call-handler registration and stores injected service dependencies.
    /// </summary>
    public ServiceConfigService(
        KillSwitchManager killSwitchManager,
        LanBlockerController lanBlockerController,
        DnsLeakFixer dnsLeakFixer,
        INetworkBlocker networkBlocker,
        IServerCallInvoker serverCallInvoker,
        WifiSvcHandler wifiSvcHandler,
        EventReporterBase eventReporter
        )
    {
        _killSwitchManager = killSwitchManager;
        _lanBlockerController = lanBlockerController;
        _dnsLeakFixer = dnsLeakFixer;
        _networkBlocker = networkBlocker;
        _wifiSvcHandler = wifiSvcHandler;
        _eventReporter = eventReporter;

        // This instance is handed out before the constructor returns, so every field is assigned
        // above to be ready for an early call.
        serverCallInvoker.RegisterCallHandler(typeof(IServiceConfigSvc), this);
    }

    /// <summary>
    /// Returns true when the service process is running and reachable.
    /// </summary>
    public async Task<bool> IsReachable()
    {
        // The value is constant: getting any answer proves the IPC round trip reached the service.
        return await Task.FromResult(true);

    }

    /// <summary>
    /// Applies UI-supplied runtime settings (DNS resolvers + OpenVPN template)
    /// and raises the runtime settings change event.
    /// </summary>
    public Task SetRuntimeSettings(ServiceRuntimeSettings s)
    {
        // The whole payload is serialized into the service log, including the template text.
        Logger.Info($"Synchronizing with UI AppConfig changes: {JsonConvert.SerializeObject(s)}");
        var args = new RuntimeSettingsChangedArgs();
        args.SetNetworkDomainNameResolvers(s.NetworkDomainNameResolvers);
        args.SetOpenVpnConfigTemplate(s.OpenVpnConfigTemplate);
        // Each call builds fresh args, so a handler keeping a reference is not affected by later
        // pushes.
        Event.RaiseEvent(this, OnRuntimeSettingsChange, args);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the current kill switch state.
    /// </summary>
    public Task<KillSwitchSettings> GetKillSwitchSettings()
    {
        return Task.FromResult(new KillSwitchSettings
        {
            IsKillSwitchEnabled = _killSwitchManager.IsEnabled
        });
    }

    /// <summary>
    /// Applies and persists the kill switch state; when it ends up disabled,
    /// the kill switch is torn down.
    /// </summary>
    public Task SetKillSwitchSettings(KillSwitchSettings s)
    {
        if (s == null)
        {
            return Task.CompletedTask;
        }

        // A null flag means keep the current state, which makes the request a no-op. Only a real
        // change is logged, persisted and applied.
        var isKillSwitchEnabled = s.IsKillSwitchEnabled ?? _killSwitchManager.IsEnabled;
        if (_killSwitchManager.IsEnabled != isKillSwitchEnabled)
        {
            Logger.Info($"Changing KillSwitch state to: {isKillSwitchEnabled}");
            // The in-memory state changes before the persisted setting, so the manager already
            // acts on the new value when the setting is saved and reloaded after a restart.
            _killSwitchManager.IsEnabled = isKillSwitchEnabled;
            ServiceSettings.Instance.IsNetworkKillSwitchEnabled = isKillSwitchEnabled;

            // Teardown runs only on a transition to disabled. A transition to enabled only flips
            // the flag here.
            if (!_killSwitchManager.IsEnabled)
            {
                _killSwitchManager.Disable();
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the current LAN blocker state.
    /// </summary>
    public Task<LanBlockerSettings> GetLanBlockerSettings()
    {
        return Task.FromResult(new LanBlockerSettings
        {
            IsLanBlockerEnabled = _lanBlockerController.GetEnabled()
        });
    }

    /// <summary>
    /// Applies and persists the LAN blocker state; when it ends up disabled,
    /// LAN blocking is removed.
    /// </summary>
    public async Task SetLanBlockerSettings(LanBlockerSettings settings)
    {
        if (settings != null)
        {
            // As with the kill switch, a null flag keeps the current state and turns the call into
            // a no-op.
            var enableLanBlocker = settings.IsLanBlockerEnabled ?? _lanBlockerController.GetEnabled();
            if (_lanBlockerController.GetEnabled() != enableLanBlocker)
            {
                Logger.Info($"Changing LanBlocker state to: {enableLanBlocker}");
                _lanBlockerController.SetEnabled(enableLanBlocker);
                ServiceSettings.Instance.IsLanBlockerEnabled = enableLanBlocker;
                // Rules are removed only when switching off. Switching on sets the flag and adds
                // nothing here.
                if (!_lanBlockerController.GetEnabled())
                {
                    _lanBlockerController.DisableLanBlocking();
                }
            }
        }
    }

    /// <summary>
    /// Updates the SDP controller address.
    /// </summary>
    public Task SetSdpControllerAddress(string controllerAddress)
    {
        _killSwitchManager.SetSdpServerAddress(controllerAddress);
        return Task.CompletedTask;
    }

    public Task SetHostAddress(string hostAddress)
    {
        _killSwitchManager.SetHostAddress(hostAddress);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Enables/disables "always on" mode by persisting to ServiceSettings and
    /// toggling the AutoWifiSecurity handler with the negated value.
    /// </summary>
    public Task EnableAlwaysOn(bool enable)
    {
        Logger.Trace($"{nameof(EnableAlwaysOn)}({enable})");

        // An unset stored value counts as false. A first call with true reports an event, and a
        // first call with false does not.
        var previouslyEnabled = ServiceSettings.Instance.AlwaysOnEnabled.GetValueOrDefault();

        // The value is persisted on every call, even when it is unchanged. Only the event report
        // depends on a change.
        ServiceSettings.Instance.AlwaysOnEnabled = enable;

        if (previouslyEnabled != enable)
        {
            _eventReporter.ReportEvent(ReportingEventV2.BuildSettingsAlwaysOnStatusEvent(enable, DateTime.UtcNow));
        }

        if (!_killSwitchManager.IsEnabled)
        {
            _killSwitchManager.Disable();
        }

        // The WiFi handler runs only while auto-WiFi security is on and always-on is off.
        // EnableAutoWifiSecurity applies the same rule from the other side, so the two expressions
        // must stay in step.
        _wifiSvcHandler.SetEnabled(
            ServiceSettings.Instance.AutoWifiSecurityEnabled &&
            !enable
        );

        return Task.CompletedTask;
    }

    /// <summary>
    /// Persists the auto-WiFi-security flag and enables the handler only while
    /// "always on" is off.
    /// </summary>
    public Task EnableAutoWifiSecurity(bool enable)
    {
        Logger.Trace($"{nameof(EnableAutoWifiSecurity)}({enable})");

        ServiceSettings.Instance.AutoWifiSecurityEnabled = enable;

        // This mirrors EnableAlwaysOn. An unset always-on flag counts as off, so the handler
        // follows the requested value.
        _wifiSvcHandler.SetEnabled(
            enable &&
            !ServiceSettings.Instance.AlwaysOnEnabled.GetValueOrDefault()
        );

        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the persisted always-on flag, defaulting to false when unset.
    /// </summary>
    public Task<bool> IsAlwaysOnEnabled()
    {
        // An unset setting reads as false rather than failing.
        var enabled = ServiceSettings.Instance.AlwaysOnEnabled.GetValueOrDefault(false);
        return Task.FromResult(enabled);
    }

    /// <summary>
    /// Returns whether extensive (verbose) log collection is enabled.
    /// </summary>
    public Task<bool> IsExtensiveLogsCollectionEnabled()
    {
        var enabled = ServiceSettings.Instance.ExtensiveLogsCollection.GetValueOrDefault(false);
        return Task.FromResult(enabled);
    }

    /// <summary>
    /// Returns whether the DNS-leak fix is currently active.
    /// </summary>
    public Task<bool> IsDnsLeakFixEnabled()
    {
        return Task.FromResult(_dnsLeakFixer.IsEnabled());
    }

    /// <summary>
    /// Enables or disables the DNS-leak fix and persists the choice; disabling
    /// also unbinds the fixer.
    /// </summary>
    public Task EnableDnsLeakFix(bool enable)
    {
        // Repeating the current state returns early, with nothing logged, persisted or unbound.
        if (_dnsLeakFixer.IsEnabled() == enable)
        {
            return Task.CompletedTask;
        }

        Logger.Info($"Changing Vpn over DNS state to: {enable}");
        _dnsLeakFixer.SetEnabled(enable);
        ServiceSettings.Instance.DnsLeakFixEnabled = enable;

        if (!enable)
        {
            // Unbinding happens only on disable. Enabling does not bind anything here.
            _dnsLeakFixer.Unbind();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns whether automatic MTU detection is enabled.
    /// </summary>
    public Task<bool> IsMtuDetectionEnabled()
    {
        return Task.FromResult(_networkBlocker.IsBlocking());
    }

    /// <summary>
    /// Toggles automatic MTU detection and persists the choice.
    /// </summary>
    public Task EnableMtuDetection(bool enable)
    {
        // A request matching the current state returns early and persists nothing.
        if (_networkBlocker.IsBlocking() == enable)
        {
            return Task.CompletedTask;
        }

        Logger.Info($"MTU detection enabled changed to: {enable}");
        _networkBlocker.SetBlocking(enable);
        ServiceSettings.Instance.MtuDetectionEnabled = enable;

        return Task.CompletedTask;
    }

    /// <summary>
    /// Raises <see cref="OnExtensiveLogsCollectionChanged"/> and persists the
    /// extensive-log-collection flag.
    /// </summary>
    public Task SetExtensiveLogsCollection(bool enable)
    {
        Logger.Info($"Changing ExtensiveLogsCollection state to: {enable}");
        // Subscribers run before the flag is persisted. If a handler throws, the new value is not
        // saved.
        OnExtensiveLogsCollectionChanged?.Invoke(this, enable);
        ServiceSettings.Instance.ExtensiveLogsCollection = enable;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Applies the requested autorun value with the given reason.
    /// </summary>
    public Task EnableAutorun(EnableAutorunArgs args)
    {
        Autorun.Instance.Enable(args.value, args.reason);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Copies the service and updater log files into <paramref name="targetDirectory"/>
    /// and returns the source paths.
    /// </summary>
    public Task<string[]> CopyServiceLogs(string targetDirectory)
    {
        // The target is created if missing, so each copy has a destination directory.
        Directory.CreateDirectory(targetDirectory);
        List<string> files = new();

        var logsDirectory = DorlaTorProcess.GetSvcLogAppDataDirectory();
        Logger.Info("collecing service logs from: " + logsDirectory);
        if (Directory.Exists(logsDirectory))
        {
            // Every file in the service log directory is taken, but only *.log files are taken
            // from the update directory below.
            files = Directory.GetFiles(logsDirectory).ToList();
        }

        var updateLogsDirectory = DorlaTorProcess.GetSvcUpdateAppDataDirectory();
        if (Directory.Exists(updateLogsDirectory))
        {
            files.AddRange(Directory.GetFiles(updateLogsDirectory, "*.log"));
        }

        foreach (var file in files)
        {
            try
            {
                // Files are copied flat by name, so the same name in both source directories maps
                // to one target path.
                FileHelper.SharedFileCopy(file, Path.Combine(targetDirectory, Path.GetFileName(file)));
            }
            catch (Exception ex)
            {
                // A failed copy is logged and skipped, but its path stays in the result. The
                // returned array lists sources found, not copies made.
                Logger.Warn(ex, $"Couldn't copy log file {file}: {ex.Message}");
            }
        }

        return Task.FromResult(files.ToArray());
    }

    /// <summary>
    /// Copies service crash-dump files (*.dmp) into <paramref name="targetDirectory"/>.
    /// </summary>
    public Task<string[]> CopyServiceDumpFiles(string targetDirectory)
    {
        Directory.CreateDirectory(targetDirectory);

        List<string> files = new();

        var appDir = DorlaTorProcess.GetSvcCrachDumpsAppDataDirectory();
        if (Directory.Exists(appDir))
        {
            files.AddRange(Directory.GetFiles(appDir, "*.dmp"));
        }

        foreach (var file in files)
        {
            try
            {
                FileHelper.SharedFileCopy(file, Path.Combine(targetDirectory, Path.GetFileName(file)));
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, $"Couldn't copy log file {file}: {ex.Message}");
            }
        }

        return Task.FromResult(files.ToArray());
    }

    /// <summary>
    /// Snapshots the running process list to a TSV file (PID / name / mem / cpu / cmdline).
    /// </summary>
    public Task DumpRunningProcesses(string targetFileName)
    {
        // The false argument overwrites any existing file rather than appending.
        using (StreamWriter sw = new(targetFileName, false, Encoding.UTF8))
        {
            sw.WriteLine($"PID\tName\tMemUsage\tProcessorTime\t");
            var processes = Process.GetProcesses();
            foreach (var p in processes)
            {
                try
                {
                    // Reading MainModule or TotalProcessorTime can throw for processes without
                    // access or ones that have exited. The fallback row keeps just PID and name.
                    sw.WriteLine($"{p.Id}\t{p.ProcessName}\t{p.WorkingSet64}\t{p.TotalProcessorTime}\t{p.MainModule?.FileName}");
                }
                catch (Exception)
                {
                    try
                    {
                        // If even PID and name cannot be read, the process is left out and the
                        // snapshot continues.
                        sw.WriteLine($"{p.Id}\t{p.ProcessName}");
                    }
                    catch (Exception)
                    {

                    }
                }
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Collects powercfg / sleepstudy reports and the Power registry hive to assist with
    /// diagnosing sleep/wake bugs that break VPN re-connection.
    /// </summary>
    public Task CollectPowerSettings(string destinationDirectory)
    {
        var sleepStudyPath = ScratchFiles.GetTempFilePath("sleepstudy-report.html");
        // The output path is quoted so spaces in the temp path survive as one argument.
        var sleepStudyArgs = new object[] { "/sleepstudy", "/output", $"\"{sleepStudyPath}\"" };
        // This one value is reused by ref for every tool run below. Each successful run writes its
        // own Output before the next run replaces it.
        ProcessExecutionDetails executionDetails = default;
        // Console output and the /output report are saved as separate files. The report copy is
        // attempted even when the run reports failure.
        if (ProcessExtensions.TryExecute("powercfg", sleepStudyArgs, ref executionDetails))
        {
            FileHelper.WriteAllText(Path.Combine(destinationDirectory, "sleepstudy.html"), executionDetails.Output);
        }
        ScratchFiles.TryCopyToolOutput(sleepStudyPath, Path.Combine(destinationDirectory, "sleepstudy-report.html"));

        var sleepDiagnosticsPath = ScratchFiles.GetTempFilePath("system-sleep-diagnostics.html");
        var sleepDiagnosticsArgs = new object[] { "/systemsleepdiagnostics", "/output", $"\"{sleepDiagnosticsPath}\"" };
        if (ProcessExtensions.TryExecute("powercfg", sleepDiagnosticsArgs, ref executionDetails))
        {
            FileHelper.WriteAllText(Path.Combine(destinationDirectory, "systemsleepdiagnostics.html"), executionDetails.Output);
        }
        ScratchFiles.TryCopyToolOutput(sleepDiagnosticsPath, Path.Combine(destinationDirectory, "system-sleep-diagnostics.html"));

        var sleepStatesArgs = new object[] { "/availablesleepstates" };
        if (ProcessExtensions.TryExecute("powercfg", sleepStatesArgs, ref executionDetails))
        {
            FileHelper.WriteAllText(Path.Combine(destinationDirectory, "availablesleepstates.html"), executionDetails.Output);
        }

        var powerRegPath = ScratchFiles.GetTempFilePath("power.reg");
        var powerExportArgs = new object[] { "export", @"HKLM\SYSTEM\CurrentControlSet\Control\Power", new SecureString(powerRegPath, SecureString.ObfuscationMode.None, true, "") };
        // The exit result is ignored here. Only the exported file is copied, and only if it can
        // be.
        ProcessExtensions.TryExecute("reg", powerExportArgs, ref executionDetails);
        ScratchFiles.TryCopyToolOutput(powerRegPath, Path.Combine(destinationDirectory, "power.reg"));

        return Task.CompletedTask;
    }

    /// <summary>
    /// Dumps the service control manager listing and the service command line for diagnostics.
    /// </summary>
    public Task CollectServicesAndDrivers(string destinationDirectory)
    {
        var scQueryArgs = new object[] { "query" };
        ProcessExecutionDetails executionDetails = default;
        if (ProcessExtensions.TryExecute("sc", scQueryArgs, ref executionDetails))
        {
            FileHelper.WriteAllText(Path.Combine(destinationDirectory, "services_and_drivers.txt"), executionDetails.Output);
        }

        // The embedded quotes keep name="....Service.exe" as a single filter argument built from
        // the product name.
        var serviceCommandLineArgs = new object[] { "process", "where", "name=\"" + DorlaTorProcess.ProductName + ".Service.exe\"", "get", "CommandLine" };
        if (ProcessExtensions.TryExecute("wmic", serviceCommandLineArgs, ref executionDetails))
        {
            FileHelper.WriteAllText(Path.Combine(destinationDirectory, "service_command_line.txt"), executionDetails.Output);
        }

        return Task.CompletedTask;
    }
}
