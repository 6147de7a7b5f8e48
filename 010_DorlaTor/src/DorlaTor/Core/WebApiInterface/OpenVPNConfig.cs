using System.IO;

namespace DorlaTor.Core.WebApiInterface
{
    /// <summary>
    /// A location's OpenVPN tunnel configuration.
    /// </summary>
    public class OpenVPNConfig : VPNConfigBase
    {
        public override DorlaTor.Core.Ipc.Model.ProtocolType Protocol => DorlaTor.Core.Ipc.Model.ProtocolType.OpenVPN;

        /// <summary>
        /// The OpenVPN client the installer puts beside the program.
        /// </summary>
        public string OpenVpnExePath => DorlaTorProcess.OpenVpnExePath;

        /// <summary>
        /// Where the configuration the client is started with is written.
        /// </summary>
        public string OpenVpnConfigDir => Path.Combine(DorlaTorProcess.GetSvcAppDataDirectory(), "OpenVPN");

        public string OpenVpnConfigFilePath => Path.Combine(OpenVpnConfigDir, NetworkId + ".ovpn");

        /// <summary>
        /// The network's own OpenVPN configuration; "{$DNS}" in it stands for the domain name.
        /// When blank, the configuration template of the application configuration is used.
        /// </summary>
        public string OpenVpnConfigFileContent { get; set; }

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
