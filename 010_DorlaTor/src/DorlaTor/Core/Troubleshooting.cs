using System;

namespace DorlaTor.Core
{
    /// <summary>
    /// Switches QA sets in the registry (HKLM\SOFTWARE\&lt;product&gt;\Troubleshooting) to drive the
    /// agent through cases that are hard to reach: idle sign-out, certificate renewal, forced errors,
    /// a newer version. A switch that is not set leaves the agent's own behaviour.
    /// </summary>
    public static class Troubleshooting
    {
        private static string KeyName => DorlaTorProcess.AppKeyName + @"\Troubleshooting";

        /// <summary>The idle sign-out settings below replace the user's.</summary>
        public static bool IsEnabled() => ReadBool("Enabled");

        public static bool IdleMonitoringEnabled() => ReadBool("IdleMonitoringEnabled");

        public static int IdleTimeoutMinutes() => ReadInt("IdleTimeoutMinutes") ?? 0;

        /// <summary>The next certificate check renews the client certificate, due or not.</summary>
        public static bool ClientCertRenewOnNextTimerCheck() => ReadBool("ClientCertRenewOnNextTimerCheck");

        /// <summary>The interval between certificate checks; the given one when not set.</summary>
        public static int ClientCertRenewCheckSeconds(int defaultSeconds) => ReadInt("ClientCertRenewCheckSeconds") ?? defaultSeconds;

        /// <summary>The latest version the agent is told of in place of the backend's; null when not set.</summary>
        public static string OverrideLatestVersion() => Read("OverrideLatestVersion")?.ToString();

        /// <summary>Reports an SWG error on a trusted network.</summary>
        public static bool OnpForceSwgError() => ReadBool("OnpForceSwgError");

        /// <summary>The OpenVPN password command is dropped as if it never reached the server.</summary>
        public static bool SimulateAuthCmdNotReachingOvpnServer() => ReadBool("SimulateAuthCmdNotReachingOvpnServer");

        private static bool ReadBool(string name)
        {
            var value = Read(name);
            return value is int number ? number != 0 : bool.TryParse(value?.ToString(), out var flag) && flag;
        }

        private static int? ReadInt(string name)
        {
            var value = Read(name);
            return value is int number ? number : int.TryParse(value?.ToString(), out var parsed) ? parsed : null;
        }

        // No key or no value (the normal case outside QA) reads as not set.
        private static object Read(string name)
        {
            try
            {
                return RegistryManager.GetValue(KeyName, name);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
