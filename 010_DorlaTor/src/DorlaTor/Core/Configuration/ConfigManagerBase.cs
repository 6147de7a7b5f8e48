using DorlaTor.Core.Misc;
using Newtonsoft.Json;
using NLog;
using System;
using System.IO;

namespace DorlaTor.Core.Configuration
{
    /// <summary>
    /// Keeps one configuration per Windows user in the service's AppData folder
    /// (&lt;svc AppData&gt;\&lt;sid&gt;\&lt;file&gt;), protected with <see cref="StringProtection"/>.
    /// LoadConfig and SaveConfig take the user's sid, or a settings folder of their own.
    /// </summary>
    public abstract class ConfigManagerBase
    {
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        protected readonly object SyncRoot = new object();

        /// <summary>
        /// The signed-in user's sid, whose configuration is current.
        /// </summary>
        public string Sid { get; set; }

        protected abstract string FileName { get; }

        protected abstract Type ConfigType { get; }

        protected abstract ConfigBase CurrentConfig { get; set; }

        /// <summary>
        /// Makes the stored configuration the current one. False when there is none or it can't be
        /// read; the current one is then left as it was.
        /// </summary>
        public bool LoadConfig(string sid)
        {
            string path = GetConfigPath(sid);
            try
            {
                if (!File.Exists(path))
                {
                    Logger.Info("No stored configuration at " + path);
                    return false;
                }

                var config = (ConfigBase)JsonConvert.DeserializeObject(StringProtection.ReadAllText(path), ConfigType);
                lock (SyncRoot)
                {
                    CurrentConfig = config;
                }

                return config != null;
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to load configuration from " + path);
                return false;
            }
        }

        /// <summary>
        /// Stores the configuration and makes it the current one.
        /// </summary>
        public void SaveConfig(string sid, ConfigBase config)
        {
            lock (SyncRoot)
            {
                CurrentConfig = config;
            }

            string path = GetConfigPath(sid);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                StringProtection.WriteAllText(path, JsonConvert.SerializeObject(config));
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to save configuration to " + path);
            }
        }

        // A settings folder given instead of a sid is rooted, so Path.Combine keeps it as it is.
        protected string GetConfigPath(string sidOrFolder)
        {
            return Path.Combine(DorlaTorProcess.GetSvcAppDataDirectory(), sidOrFolder ?? string.Empty, FileName);
        }
    }
}
