using System;
using DorlaTor.Core.Ipc.Model;

namespace DorlaTor.Core.Configuration
{
    public class UserConfigManager : ConfigManagerBase
    {
        public UserConfig UserConfig { get; private set; }

        protected override string FileName => "userConfig.json";

        protected override Type ConfigType => typeof(UserConfig);

        protected override ConfigBase CurrentConfig
        {
            get => UserConfig;
            set => UserConfig = (UserConfig)value;
        }

        /// <summary>
        /// The user config of a profile: its tenant, user and Wi-Fi security choice, with the
        /// device id and language given.
        /// </summary>
        public static UserConfig createUserConfig(string deviceId, UserProfile userProfile, string selectedLanguage)
        {
            return new UserConfig
            {
                TenantId = userProfile.TenantId,
                UserId = userProfile.UserID,
                DeviceId = deviceId,
                IsWifiSecurityEnabled = userProfile.AutoWifiSecurity?.Value ?? false,
                SelectedLanguage = selectedLanguage,
            };
        }
    }
}
