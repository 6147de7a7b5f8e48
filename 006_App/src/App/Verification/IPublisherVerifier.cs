namespace App.Verification
{
    /// <summary>
    /// Carries the previous registration's machine settings to the current one
    /// (RegistryMigration/RegistryCarryOver.cs).
    /// </summary>
    public interface IPublisherVerifier
    {
        bool VerifyPublisher(string oldUninstallKeyPath, string currentUninstallKeyPath);

        /// <summary>Re-installs the build staged for the product's downgrade, with the arguments.</summary>
        System.Threading.Tasks.Task<DorlaTor.Core.Updater.ErrorCode> ReinstallStagedBuildAsync(string productName, bool elevate, string arguments = null);
    }
}
