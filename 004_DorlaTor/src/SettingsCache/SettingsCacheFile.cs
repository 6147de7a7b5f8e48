/*
 * Loads and saves the user profile as JSON at the settings file path, using a named global mutex
 * so callers of this class in different processes never overlap. Each load and save takes the
 * mutex first and releases it in a finally block. A load turns a missing or unreadable file into
 * null. A save creates the directory when needed and lets write errors propagate.
 */
using System;
using System.IO;
using System.Threading;

using Newtonsoft.Json;

using DorlaTor.Core;
using DorlaTor.Core.Ipc.Model;

namespace SettingsCache
{
    public static class SettingsCacheFile
    {
        private static readonly Mutex settingsMutex;

        static SettingsCacheFile()
        {
            // Because initiallyOwned is false, creating the mutex does not take it. The Global
            // prefix makes the name visible across sessions.
            settingsMutex = new Mutex(
                false,
                "Global\\" + DorlaTorProcess.ProductId + "_SettingsCache");

            settingsMutex.SetAccessControl(DorlaTorProcess.GetDefaultMutexAccessRights());
        }

        public static UserProfile Load()
        {
            return loadFrom(DorlaTorProcess.GetSettingsJsonFilePath());
        }

        private static UserProfile loadFrom(string path)
        {
            try
            {
                acquireLock();

                UserProfile profile = null;

                // Any failure in the existence check, the read or deserialization is swallowed.
                // Callers therefore get null for both a missing file and a corrupt one.
                try
                {
                    if (File.Exists(path))
                    {
                        using (var reader = new StreamReader(path))
                        {
                            profile = JsonConvert.DeserializeObject<UserProfile>(
                                reader.ReadToEnd());
                        }
                    }
                }
                catch (Exception)
                {
                }

                return profile;
            }
            finally
            {
                releaseLock();
            }
        }

        public static void Save(UserProfile profile)
        {
            try
            {
                acquireLock();

                string path = DorlaTorProcess.GetSettingsJsonFilePath();

                var directory = Path.GetDirectoryName(path);

                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                string json = JsonConvert.SerializeObject(profile);

                using (var writer = new StreamWriter(path))
                {
                    writer.Write(json);
                }
            }
            finally
            {
                releaseLock();
            }
        }

        public static UserProfile CreateDefaultProfile()
        {
            return new UserProfile()
            {
                DisableSignOut = true
            };
        }

        private static void acquireLock()
        {
            try
            {
                // If the previous owner exited without releasing the mutex, WaitOne throws
                // AbandonedMutexException but this thread still gains ownership. The exception is
                // ignored and the matching ReleaseMutex stays valid.
                settingsMutex.WaitOne();
            }
            catch (AbandonedMutexException)
            {
            }
        }

        private static void releaseLock()
        {
            settingsMutex.ReleaseMutex();
        }
    }
}
