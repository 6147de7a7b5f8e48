using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace Updater
{
    public partial class AppUpdater
    {
        /// <summary>
        /// The product's roaming folder of every user profile the machine lists
        /// (ProfileList\&lt;SID&gt;\ProfileImagePath). None off Windows.
        /// </summary>
        private static IEnumerable<string> GetRoamingRoots(string productName)
        {
            var roots = new List<string>();
            if (!OperatingSystem.IsWindows())
            {
                return roots;
            }

            try
            {
                using var profiles = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
                foreach (var sid in profiles?.GetSubKeyNames() ?? Array.Empty<string>())
                {
                    using var profile = profiles.OpenSubKey(sid);
                    if (profile?.GetValue("ProfileImagePath") is string profilePath)
                    {
                        roots.Add(Path.Combine(Environment.ExpandEnvironmentVariables(profilePath), "AppData", "Roaming", productName));
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn(e, "Cannot list the user profiles");
            }

            return roots;
        }
    }
}
