// Stand-in for agent_plap_helper's PLAP installer (see agent_plap_helper.csproj): the Windows sign-in screen
// and its provider registration are not here, so nothing is registered and an install reports failure.
namespace agent_plap_helper.plap_installer
{
    public class PLAPInstaller
    {
        /// <summary>
        /// Registers the provider DLL at <paramref name="dllPath"/> for <paramref name="productName"/>, logging
        /// into <paramref name="logsDirectory"/>; true when it was registered.
        /// </summary>
        public bool InstallPLAP(string dllPath, string productName, string logsDirectory) => false;

        /// <summary>Removes the provider registration.</summary>
        public void UninstallPLAP()
        {
        }
    }
}
