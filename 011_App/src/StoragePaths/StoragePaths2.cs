/*
 * Builds the file and directory paths the service reads and writes from three base directories:
 * the service app-data directory, the executable directory and the program-data directory. Each
 * base can be replaced through its static override. Every path method reads the override on each
 * call, so setting an override changes all later paths, and setting it back to null restores the
 * process default.
 */
using DorlaTor.Core;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Storage;
using System.IO;
using System;

namespace StoragePaths
{
    internal static class StoragePaths2
    {
        private static string configDirectoryOverride;
        private static string exeDirOverride;
        private static string programDataOverride;

        internal static string GetConfigDirectoryOverride() => configDirectoryOverride;
        internal static void SetConfigDirectoryOverride(string value) => configDirectoryOverride = value;
        internal static string GetExeDirOverride() => exeDirOverride;
        internal static void SetExeDirOverride(string value) => exeDirOverride = value;
        internal static string GetProgramDataOverride() => programDataOverride;
        internal static void SetProgramDataOverride(string value) => programDataOverride = value;

        public static string EnvironmentFilePath() => Path.Combine(ExeDir(), "environment.json");
        public static string GlobalConfigSnapshotPath() => Path.Combine(AppDataDir(), "GlobalConfigMachineSnapshot.json");
        public static string TenantInfoPath() => Path.Combine(AppDataDir(), "tenant-info.json");
        public static string SsoConfigPath() => Path.Combine(AppDataDir(), "sso-config.json");
        public static FileStorage<DorlaTor.Service.ServiceContextState> ServiceContextStorage() => FileStorage<DorlaTor.Service.ServiceContextState>.ForDirectory(AppDataDir());

        /// <summary>
        /// The argument names a subdirectory of the app-data directory, and each such subdirectory
        /// holds its own UserProfile.json and userConfig.json.
        /// </summary>
        public static string UserProfilePath(string a) => Path.Combine(AppDataDir(), a, "UserProfile.json");
        public static string UserConfigPath(string a) => Path.Combine(AppDataDir(), a, "userConfig.json");
        /// <summary>
        /// The directory is named by the result of GetHashedTenantId for the argument, not by the
        /// raw value.
        /// </summary>
        public static string TenantDirectoryPath(string a) => Path.Combine(ProgramDataDir(), TenantDirectoryHelper.GetHashedTenantId(a));

        /// <summary>
        /// Returns null instead of calling Load when the storage file does not exist yet.
        /// </summary>
        public static DorlaTor.Service.ServiceContextState LoadServiceContextState() { var storage = ServiceContextStorage(); return File.Exists(storage.OutputFilePath) ? storage.Load() : null; }

        private static string AppDataDir() => configDirectoryOverride ?? DorlaTorProcess.GetSvcAppDataDirectory();
        /// <summary>
        /// Falls back twice: first to DorlaTorProcess.ExeDir, then to AppContext.BaseDirectory when
        /// that is null as well.
        /// </summary>
        private static string ExeDir() => exeDirOverride ?? DorlaTorProcess.ExeDir ?? AppContext.BaseDirectory;
        private static string ProgramDataDir() => programDataOverride ?? DorlaTorProcess.GetProgramDataDirectory();

    }
}
