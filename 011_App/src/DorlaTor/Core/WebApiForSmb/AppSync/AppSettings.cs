using Newtonsoft.Json;

namespace DorlaTor.Core.WebApiForSmb.AppSync
{
    /// <summary>
    /// The user profile settings the SDP pushes: the settings for every platform and those for
    /// Windows. It names the service's trusted server settings, so it stands in 011.
    /// </summary>
    public class AppSettings
    {
        [JsonProperty("all")]
        public PlatformSettings All { get; set; } = new PlatformSettings();

        [JsonProperty("win")]
        public PlatformSettings Win { get; set; } = new PlatformSettings();

        /// <summary>
        /// The settings for this agent: each Windows setting where the platform sends one, the
        /// setting for every platform otherwise.
        /// </summary>
        public PlatformSettings GetMergedWinPlatformSettings()
        {
            var merged = new PlatformSettings();
            foreach (var property in typeof(PlatformSettings).GetProperties())
            {
                property.SetValue(merged, (Win == null ? null : property.GetValue(Win)) ?? (All == null ? null : property.GetValue(All)));
            }

            return merged;
        }
    }
}
