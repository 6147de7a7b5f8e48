/*
 * Serves configuration over IConfigSvc by reading from the injected managers and wrapping each
 * value in an already-completed Task, so no call here does asynchronous work. The user-config
 * calls first load the requested sid into the shared UserConfigManager and then read its
 * UserConfig property, which holds whichever sid was loaded most recently.
 */
using System.Threading.Tasks;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.SwgAlwaysOn;

namespace ConfigIpc
{
    public class ConfigService : IConfigSvc
    {
        private readonly GlobalConfigManager _globalConfigManager;
        private readonly UserConfigManager _userConfigManager;
        private readonly SwgConfigManager _swgConfigManager;
        private readonly UserLanguageStore _userLanguageStore;

        public ConfigService(GlobalConfigManager globalConfigManager, 
                         UserConfigManager userConfigManager, 
                         SwgConfigManager swgConfigManager,
                         UserLanguageStore userLanguageStore)
        {
            _globalConfigManager = globalConfigManager;
            _userConfigManager = userConfigManager;
            _swgConfigManager = swgConfigManager;
            _userLanguageStore = userLanguageStore;
        }

        public Task<GlobalConfig> GetGlobalConfig() {
            return Task.FromResult(_globalConfigManager?.GlobalConfig);
        }

        public Task<SwgConfig> GetSwgConfig()
        {
            return Task.FromResult(_swgConfigManager?.SwgConfig);
        }

        /// <summary>
        /// Loading and reading are two separate steps on one shared manager, so the load must come
        /// first for the returned config to belong to this sid.
        /// </summary>
        public Task<UserConfig> GetUserConfig(string sid)
        {
            _userConfigManager.LoadConfig(sid);
            return Task.FromResult(_userConfigManager?.UserConfig);
        }

        /// <summary>
        /// The language is written to the store before the reload, so the reload picks up the new
        /// value.
        /// </summary>
        public Task<UserConfig> UpdateUserLanguageConfigAsync(ChangeLanguageRequest changeLanguageRequest)
        {
            // The config is reloaded for this request's sid, so the returned config carries the
            // new language.
            _userLanguageStore.UpdateUserLanguage(changeLanguageRequest.Sid, changeLanguageRequest.Language);
            _userConfigManager?.LoadConfig(changeLanguageRequest.Sid);
            return Task.FromResult(_userConfigManager?.UserConfig);
        }
    }
}
