/*
 * Reads the Troubleshooting.SimulateAuthCmdNotReachingOvpnServer app setting as a flag. A missing
 * or unparsable value yields false, because TryParse leaves its output false.
 */
namespace TroubleshootingSwitches
{
    using System.Configuration;

    internal static partial class TroubleshootingHelper
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool IsAuthCmdSimulationEnabled()
        {
            bool shouldSimulate;
            bool.TryParse(ConfigurationManager.AppSettings["Troubleshooting.SimulateAuthCmdNotReachingOvpnServer"], out shouldSimulate);
            return shouldSimulate;
        }
    }
}
