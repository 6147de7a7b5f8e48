using System;

namespace DorlaTor.Core.Configuration
{
    public class SwgConfigManager : ConfigManagerBase
    {
        public SwgConfig SwgConfig { get; private set; }

        protected override string FileName => "swgConfig.json";

        protected override Type ConfigType => typeof(SwgConfig);

        protected override ConfigBase CurrentConfig
        {
            get => SwgConfig;
            set => SwgConfig = (SwgConfig)value;
        }
    }
}
