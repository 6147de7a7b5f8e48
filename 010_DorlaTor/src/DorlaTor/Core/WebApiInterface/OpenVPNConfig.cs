using System.IO;

namespace DorlaTor.Core.WebApiInterface
{
    /// <summary>
    /// A location's OpenVPN tunnel configuration.
    /// </summary>
    public class OpenVPNConfig : VPNConfigBase
    {
        /// <summary>
        /// True when the OpenVPN client the installer puts beside the program is there to run the
        /// configuration.
        /// </summary>
        public static bool IsOpenVpnInstallationOk()
        {
            return File.Exists(DorlaTorProcess.OpenVpnExePath);
        }
    }
}
