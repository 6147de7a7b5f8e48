/*
 * Holds the fixed names the legacy client uses for its install folder, registry key, settings
 * file, service, collected-log folder and executables, and builds the default install path from
 * them.
 */
namespace DorlaTor.Core
{
    public static class LegacyProductName
    {
        // External integration contract - do not change without coordinating with Harmony releases
        public const string PRODUCT_NAME = "Zenrora";
        /// <summary>
        /// DefaultInstallDirectory joins this folder name to the ProgramFiles environment variable,
        /// or to the Program Files special folder when that variable is unset.
        /// </summary>
        public const string INSTALL_DIR_NAME = "Perimeter 81";
        /// <summary>
        /// Verbatim string, so the backslash stays a registry path separator rather than an escape.
        /// </summary>
        public const string APP_KEY = @"SOFTWARE\Zenrora";
        public const string COLLECTED_LOGS_FOLDER = "Harmony SASE Logs";
        public const string SETTINGS_FILE = "zenrora_settings_new.json";
        public const string SERVICE_NAME = "Zenrora.Service";

        // Repository executable base names.
        public const string SERVICE_EXE = "Zenrora.Service.exe";
        public const string UPDATER_FILE = "Zenrora.Updater.exe";
        public const string UI_EXE = "Zenrora.exe";
        public const string UI_FORWARDER_FILE = "Zenrora.LegacyUiForwarder.exe";

        // Default legacy client install location.
        public static string DefaultInstallDirectory =>
            Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles")
                         ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                         INSTALL_DIR_NAME);
    }
}
