/*
 * Reads troubleshooting switches from the application's appSettings, each a boolean under a key
 * starting with "Troubleshooting.". Every method reads its key on each call and holds no state.
 */
using System.Configuration;
using ConfigurationManager = System.Configuration.ConfigurationManager;
using System.Runtime.CompilerServices;

namespace TroubleshootingSwitches
{
    public static class TroubleshootingFlags
    {
        /// <summary>
        /// Each switch is read on its own, so a bad value under one key leaves the others
        /// unaffected.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Use10sIntervalFor60AppSyncRequests()
        {
            bool value;
            // A missing key, or any value bool.TryParse rejects, leaves value false. A switch is
            // on only for text such as "true" or "True".
            bool.TryParse(ConfigurationManager.AppSettings["Troubleshooting.10sIntervalFor60AppSyncRequests"], out value);
            return value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool SimulateNewVersionAvailable()
        {
            bool value;
            bool.TryParse(ConfigurationManager.AppSettings["Troubleshooting.SimulateNewVersionAvailable"], out value);
            return value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool SimulateDelayBeforeConnecting()
        {
            bool value;
            bool.TryParse(ConfigurationManager.AppSettings["Troubleshooting.SimulateDelayBeforeConnecting"], out value);
            return value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ForceOpenVpnAuthFailure()
        {
            bool value;
            bool.TryParse(ConfigurationManager.AppSettings["Troubleshooting.ForceOpenVpnAuthFailure"], out value);
            return value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ForceIKEv2AuthFailure()
        {
            bool value;
            bool.TryParse(ConfigurationManager.AppSettings["Troubleshooting.ForceIKEv2AuthFailure"], out value);
            return value;
        }
    }
}
