namespace UninstallContracts
{
    internal interface IUninstallController
    {
        /// <summary>
        /// Generates the code an admin uses to confirm an uninstall.
        /// </summary>
        string GenerateAdminConfirmationCode();
 
        /// <summary>
        /// This methods need to be called from UI thread.
        /// </summary>
        bool OpenUninstallWindow(string UserEmail);
    }
}
