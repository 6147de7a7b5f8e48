using System;
using System.IO;
using Newtonsoft.Json.Linq;
using NLog;

namespace DorlaTor.Core.Misc
{
    /// <summary>
    /// Version comparisons for updates and downgrades. A target version often has fewer parts
    /// than the installed one ("1.2.3" against "1.2.3.4"), so the installed version is first cut
    /// to the target's precision: 1.2.3.4 is then neither above nor below 1.2.3.
    /// </summary>
    public static class VersionHelper
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>The version cut to as many parts as the reference has.</summary>
        public static Version AtPrecisionOf(Version version, Version reference)
        {
            if (reference.Revision >= 0)
                return new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
            if (reference.Build >= 0)
                return new Version(version.Major, version.Minor, Math.Max(version.Build, 0));
            return new Version(version.Major, version.Minor);
        }

        /// <summary>
        /// True when the target is above the current version. With no current version (nothing
        /// downloaded yet) any target counts as newer; with no target there is nothing to do.
        /// </summary>
        public static bool NeedUpdateTo(Version current, Version target)
        {
            if (target == null)
                return false;
            if (current == null)
                return true;
            return AtPrecisionOf(current, target) < target;
        }

        /// <summary>True when the target is below the current version.</summary>
        public static bool NeedDowngradeTo(Version current, Version target)
        {
            if (target == null || current == null)
                return false;
            return AtPrecisionOf(current, target) > target;
        }

        public static bool CanDowngradeTo(Version current, Version target)
        {
            return NeedDowngradeTo(current, target);
        }

        /// <summary>True when the rolled-out version differs from the current one, up or down.</summary>
        public static bool NeedRolloutTo(Version current, Version target)
        {
            return NeedUpdateTo(current, target) || NeedDowngradeTo(current, target);
        }

        /// <summary>
        /// True when an update was downloaded in an earlier run (Updates\update.zip) for a version
        /// above the current one, as the agent's update state (Updates\AgentUpdatesState.json)
        /// records it, so it can be installed at start-up.
        /// </summary>
        public static bool ShouldAgentUpdateOnBoot(Version currentVersion)
        {
            try
            {
                string updatesDirectory = DorlaTorProcess.GetAppDataDirectory("Updates");
                string statePath = Path.Combine(updatesDirectory, "AgentUpdatesState.json");
                if (!File.Exists(Path.Combine(updatesDirectory, "update.zip")) || !File.Exists(statePath))
                    return false;

                Version downloaded = JObject.Parse(File.ReadAllText(statePath))["DownloadedUpdateVersion"]?.ToObject<Version>();
                return downloaded != null && NeedUpdateTo(currentVersion, downloaded);
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Cannot read the downloaded update state");
                return false;
            }
        }
    }
}
