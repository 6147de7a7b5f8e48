namespace TroubleshootingSwitches
{
    using System.Configuration;

    internal static partial class TroubleshootingHelper
    {
        /// <summary>
        /// When the config switch is true, power status changes are handled as alternating
        /// suspend and resume events. A missing or unparseable value leaves it off.
        /// </summary>
        public static bool SimulatePowerEvents()
        {
            bool.TryParse(ConfigurationManager.AppSettings["Troubleshooting.SimulatePowerEvents"], out bool shouldSimulate);
            return shouldSimulate;
        }
    }
}
