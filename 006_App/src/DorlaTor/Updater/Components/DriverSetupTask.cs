using System;
using System.IO;
using System.Threading.Tasks;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Misc;

namespace DorlaTor.Updater.Components
{
    /// <summary>
    /// The steps of the core's machine-side work (App.Services.ILifecycleService) that the
    /// prerequisites component in PreUpdaterComponent.cs does not hold; written from the core's
    /// calls and log lines. Services and drivers go through ServiceHelper, the registry through
    /// RegistryManager: Windows only.
    /// </summary>
    partial class DriverSetupTask
    {
        private static readonly string[] LegacyServiceSuffixes = { ".HelperService", ".VpnHost", ".WgHost" };

        public async Task PrepareForUpdateAsync()
        {
            await CheckDotnetRuntime();
            await CheckVCRuntime();
        }

        public Task PrepareAsync()
        {
            return PrepareForUpdateAsync();
        }

        public async Task InstallComponentsAsync()
        {
            await UpdateDrivers();
            await UpdateRegistryKeys();
        }

        /// <summary>Registers the helper service of the new files when it is missing.</summary>
        public Task RegisterServicesAsync()
        {
            string helperExePath = Path.Combine(context.GetUpdaterParams().InstallationDirectory,
                context.GetUpdaterParams().ProductName + DorlaTorProcess.HelperServiceSuffixWithExtension);
            if (File.Exists(helperExePath) && ServiceHelper.QueryServiceExists(DorlaTorProcess.HelperServiceName) == false)
            {
                logger.Info("Registering the helper service " + DorlaTorProcess.HelperServiceName);
                if (!ServiceHelper.CreateService(DorlaTorProcess.HelperServiceName, helperExePath, ServiceAPIHelper.ServiceType.ServiceWin32OwnProcess,
                        ServiceAPIHelper.ServiceStartType.ServiceAutoStart, ServiceAPIHelper.ServiceError.ErrorNormal))
                {
                    throw new Exception("Failed to register the helper service");
                }
            }

            return Task.CompletedTask;
        }

        public bool VpnHostServiceExists()
        {
            return ServiceHelper.ServiceExists(DorlaTorProcess.VpnHostServiceName);
        }

        public bool EnsureVpnHostService()
        {
            if (VpnHostServiceExists())
            {
                return true;
            }

            string vpnHostExePath = Path.Combine(context.GetUpdaterParams().InstallationDirectory,
                context.GetUpdaterParams().ProductName + DorlaTorProcess.VpnHostSuffixWithExtension);
            logger.Info("Registering the VpnHost service " + DorlaTorProcess.VpnHostServiceName);
            return ServiceHelper.CreateService(DorlaTorProcess.VpnHostServiceName, vpnHostExePath, ServiceAPIHelper.ServiceType.ServiceWin32OwnProcess,
                ServiceAPIHelper.ServiceStartType.DemandStart, ServiceAPIHelper.ServiceError.ErrorNormal);
        }

        /// <summary>True when the netfilter driver is absent or stopped, or stops now.</summary>
        public Task<bool> CanUnloadNetfilterAsync()
        {
            string serviceName = DorlaTorProcess.NetfilterServiceName;
            if (!ServiceHelper.ServiceExists(serviceName) || ServiceHelper.CheckServiceState(serviceName, ServiceAPIHelper.ServiceState.Stopped))
            {
                return Task.FromResult(true);
            }

            bool stopped = ServiceHelper.StopServiceByName(serviceName);
            logger.Info($"Netfilter driver {serviceName} stop: {stopped}");
            return Task.FromResult(stopped);
        }

        /// <summary>Keeps the service manager from restarting the agent while it is removed.</summary>
        public void PrepareForRemoval()
        {
            if (!ServiceHelper.RemoveServiceRecoveryConfiguration(DorlaTorProcess.MainServiceName, 0))
            {
                logger.Warn("Failed to remove the recovery configuration of " + DorlaTorProcess.MainServiceName);
            }
        }

        /// <summary>Removes the TAP driver (its uninstall script) and the netfilter driver service.</summary>
        public async Task<bool> UninstallDriversAsync()
        {
            await PreUninstall();
            bool success = true;
            string tapUninstall = Path.Combine(context.GetUpdaterParams().InstallationDirectory, "tap-driver\\uninstall.cmd");
            if (File.Exists(tapUninstall) && !tapUninstall.TryExecute(new object[0]))
            {
                logger.Warn("TAP driver uninstall failed");
                success = false;
            }

            success &= RemoveService(DorlaTorProcess.NetfilterServiceName);
            return success;
        }

        /// <summary>
        /// The product key itself stays: it holds the inst_dir breadcrumb a downgrade resumes from.
        /// </summary>
        public Task RemoveRegistryEntriesAsync()
        {
            return RemoveRegistryKeys();
        }

        /// <summary>Deletes the netfilter driver file left in the system's drivers folder.</summary>
        public Task RemoveLeftoversAsync()
        {
            string driverPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", DorlaTorProcess.NetfilterDriverFileName);
            try
            {
                if (File.Exists(driverPath))
                {
                    File.Delete(driverPath);
                }
            }
            catch (Exception e)
            {
                logger.Warn(e, $"Cannot delete '{driverPath}'");
            }

            return Task.CompletedTask;
        }

        /// <summary>Deletes the legacy product's Run entry; its settings key is carried over in phase C.</summary>
        public void CleanupLegacyRegistry()
        {
            RegistryManager.DeleteValue(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", LegacyProductName.PRODUCT_NAME);
        }

        /// <summary>Removes the legacy product's helper and host services.</summary>
        public void CleanupLegacyServices()
        {
            foreach (string suffix in LegacyServiceSuffixes)
            {
                RemoveService(LegacyProductName.PRODUCT_NAME + suffix);
            }
        }

        /// <summary>Removes the legacy netfilter driver service.</summary>
        public Task CleanupOldProduct()
        {
            RemoveService(LegacyProductName.PRODUCT_NAME + "netfilter2");
            return Task.CompletedTask;
        }

        /// <summary>Removes the legacy product's uninstall entry, which the legacy MSI no longer serves.</summary>
        public Task CleanupSystemSettings()
        {
            RegistryManager.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + LegacyProductName.PRODUCT_NAME);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Places the downgrade export (the one the backup wrote: the parameters' export path, else
        /// the built product's) at the migration target, where the re-installed build restores
        /// from; a target that is the export itself already holds it.
        /// </summary>
        public DorlaTor.Core.Updater.ErrorCode PlaceDowngradeExport(string targetPath, bool overwrite)
        {
            string export = context.GetUpdaterParams().ExportPath ?? DorlaTor.Core.Updater.DowngradeConstants.GetExportPath(DorlaTorProcess.BuiltProductName);
            if (!File.Exists(export))
            {
                logger.Error($"No downgrade export at '{export}' for the re-install to restore from");
                return DorlaTor.Core.Updater.ErrorCode.FileError;
            }

            if (!string.Equals(Path.GetFullPath(export), Path.GetFullPath(targetPath), StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(export, targetPath, overwrite);
            }

            return DorlaTor.Core.Updater.ErrorCode.Ok;
        }

        private static bool RemoveService(string serviceName)
        {
            if (!ServiceHelper.ServiceExists(serviceName))
            {
                return true;
            }

            ServiceHelper.StopServiceByName(serviceName);
            bool deleted = ServiceHelper.DeleteService(serviceName);
            logger.Info($"Service {serviceName} removed: {deleted}");
            return deleted;
        }
    }
}
