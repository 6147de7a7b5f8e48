using System;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Misc;
using DorlaTor.Core.WebApiInterface;

namespace DorlaTor.Core.Extensions
{
    public static class UserProfileExtensions
    {
        /// <summary>
        /// True when the tenant forces updates (ForcedUpdate) and the backend has rolled out a
        /// version (LatestVersion) other than the running one; the running version is the
        /// program's own unless given.
        /// </summary>
        public static bool ForcedUpgrageRequired(this UserProfile profile, IAppConfig appConfig, Version currentVersion = null)
        {
            if (profile?.ForcedUpdate?.Value != true || !Version.TryParse(appConfig?.LatestVersion, out var latestVersion))
                return false;

            return VersionHelper.NeedRolloutTo(currentVersion ?? Utils.GetCurrentAppVersion, latestVersion);
        }
    }
}
