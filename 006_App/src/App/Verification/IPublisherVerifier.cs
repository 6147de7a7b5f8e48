namespace App.Verification
{
    /// <summary>
    /// Carries the previous registration's machine settings to the current one
    /// (RegistryMigration/RegistryCarryOver.cs).
    /// </summary>
    public interface IPublisherVerifier
    {
        bool VerifyPublisher(string oldUninstallKeyPath, string currentUninstallKeyPath);
    }
}
