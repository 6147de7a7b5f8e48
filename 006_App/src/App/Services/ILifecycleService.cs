using System.Threading.Tasks;

namespace App.Services
{
    /// <summary>
    /// The machine-side steps of install, update and uninstall around the product's files:
    /// prerequisites, drivers, services and registry (DorlaTor/Updater/Components/PreUpdaterComponent.cs,
    /// class DriverSetupTask).
    /// </summary>
    public interface ILifecycleService
    {
        /// <summary>Before an update: the .NET and VC++ runtimes the new version needs.</summary>
        Task PrepareForUpdateAsync();

        /// <summary>Before a clean install.</summary>
        Task PrepareAsync();

        /// <summary>Installs the .NET desktop runtime when missing.</summary>
        Task CheckDotnetRuntime();

        /// <summary>After the files are in place: the netfilter and TAP drivers.</summary>
        Task InstallComponentsAsync();

        /// <summary>After the files are in place: the services of the new files.</summary>
        Task RegisterServicesAsync();

        bool VpnHostServiceExists();

        /// <summary>Registers the VpnHost service when it is missing; false when that fails.</summary>
        bool EnsureVpnHostService();

        /// <summary>True when the netfilter driver can be stopped now, without a reboot.</summary>
        Task<bool> CanUnloadNetfilterAsync();

        void PrepareForRemoval();

        Task<bool> UninstallDriversAsync();

        Task RemoveRegistryEntriesAsync();

        Task RemoveLeftoversAsync();

        void CleanupLegacyRegistry();

        void CleanupLegacyServices();

        Task CleanupOldProduct();

        Task CleanupSystemSettings();

        /// <summary>Places the downgrade export at the re-install's migration target.</summary>
        DorlaTor.Core.Updater.ErrorCode PlaceDowngradeExport(string targetPath, bool overwrite);
    }
}
