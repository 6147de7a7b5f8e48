using System;
using System.IO;
using DorlaTor.Core;
using Newtonsoft.Json;
using NLog;
using SwgNativeFlagsModel;

namespace SwgNativeFlagsPersistence
{
    /// <summary>
    /// Keeps the last flags the backend sent, with the tenant they came for, so the SWG module can
    /// start with them before the backend answers. Flags saved for another tenant are not loaded.
    /// </summary>
    public class NativeFlagsStore
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly Func<string> tenantIdProvider;
        private readonly string filePath;

        /// <param name="filePath">Where the flags are kept; null keeps them in the service's data
        /// folder.</param>
        public NativeFlagsStore(Func<string> tenantIdProvider, string filePath)
        {
            this.tenantIdProvider = tenantIdProvider;
            this.filePath = filePath ?? Path.Combine(DorlaTorProcess.GetSvcAppDataDirectory(), "swg_native_flags.json");
        }

        public void Save(NativeFlags flags)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                File.WriteAllText(filePath, JsonConvert.SerializeObject(new SavedFlags { TenantId = tenantIdProvider(), Flags = flags }));
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to save the SWG feature flags");
            }
        }

        public NativeFlags? Load()
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    return null;
                }
                var saved = JsonConvert.DeserializeObject<SavedFlags>(File.ReadAllText(filePath));
                return saved != null && saved.TenantId == tenantIdProvider() ? saved.Flags : null;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to load the saved SWG feature flags");
                return null;
            }
        }

        private class SavedFlags
        {
            public string TenantId { get; set; }

            public NativeFlags Flags { get; set; }
        }
    }
}
