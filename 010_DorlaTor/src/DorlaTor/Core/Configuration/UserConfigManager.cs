using System;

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
    }
}
