/*
 * Loads and saves the user profile as JSON in the file that
 * DorlaTorProcess.GetSettingsJsonFilePath(null) names, and builds a default profile for a first
 * start. Loading returns null when the file is missing, unreadable or unparsable, because every
 * exception is swallowed. Saving overwrites the whole file and lets exceptions propagate.
 */
using Newtonsoft.Json;
using DorlaTor.Core;
using DorlaTor.Core.Ipc.Model;
using System.IO;
using static DorlaTor.WpfApplication;

namespace UserProfileStorage
{
    public static class ProfileStore
    {
        public static UserProfile Load()
        {
            var settingsFile = DorlaTorProcess.GetSettingsJsonFilePath(null);
            UserProfile clientConfig = ReadClientConfigFile(settingsFile);
            return clientConfig;
        }

        static UserProfile ReadClientConfigFile(string settingsPath)
        {
            UserProfile clientConfig = null;

            try
            {
                if (File.Exists(settingsPath))
                {
                    using (StreamReader r = new StreamReader(settingsPath))
                    {
                        string json = r.ReadToEnd();
                        // Content that is the JSON literal null also yields a null profile.
                        clientConfig = JsonConvert.DeserializeObject<UserProfile>(json);
                    }
                }
            }
            catch
            {
            }
            return clientConfig;
        }

        public static void UpdateClientConfigFile(UserProfile userProfile)
        {
            string settingsFile = DorlaTorProcess.GetSettingsJsonFilePath(null);
            string str = JsonConvert.SerializeObject(userProfile);

            // This StreamWriter constructor replaces any existing content rather than appending.
            using (var jsonFile = new StreamWriter(settingsFile))
            {
                jsonFile.Write(str);
            }
        }

        public static UserProfile CreateDefault()
        {
            // A default profile is marked as a first start and records the current app version as
            // the previous launch version.
            return new UserProfile()
            {
                IsFirstStart = true,
                PreviousLaunchVersion = Current.GetAppVersion()
            };
        }
    }
}
