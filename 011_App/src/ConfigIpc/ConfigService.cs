/*
 * Serves configuration reads and one update over the IConfigSvc interface by handing back objects
 * held by the injected managers, wrapped in already-completed tasks. User reads first call
 * LoadConfig for the given SID and then return whatever the manager's UserConfig property holds.
 * The language update writes through ServiceOptions, then reloads and returns that user's config
 * the same way.
 */
using System.Threading.Tasks;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.SwgAlwaysOn;

namespace ConfigIpc
{
    public class ConfigService : IConfigSvc
    {
        private readonly GlobalConfigManager globalConfigManager;
        private readonly UserConfigManager userConfigManager;
        private readonly SwgConfigManager swgConfigManager;
        private readonly ServiceOptions serviceOptions;

        public ConfigService(GlobalConfigManager globalConfigManager, UserConfigManager userConfigManager, SwgConfigManager swgConfigManager, ServiceOptions serviceOptions) {
            this.globalConfigManager = globalConfigManager;
            this.userConfigManager = userConfigManager;
            this.swgConfigManager = swgConfigManager;
            this.serviceOptions = serviceOptions;
        }

        /// <summary>
        /// No awaiting happens here; a null manager yields a completed task whose result is null.
        /// </summary>
        public Task<GlobalConfig> GetGlobalConfig() {
            return Task.FromResult(globalConfigManager?.GlobalConfig);
        }

        public Task<SwgConfig> GetSwgConfig() {
            return Task.FromResult(swgConfigManager?.SwgConfig);
        }

        /// <summary>
        /// The result depends on the load having run first, since UserConfig is read from the
        /// manager's state afterwards rather than returned by LoadConfig.
        /// </summary>
        public Task<UserConfig> GetUserConfig(string userSid) {
            userConfigManager.LoadConfig(userSid);
            return Task.FromResult(userConfigManager?.UserConfig);
        }

        public Task<UserConfig> UpdateUserLanguageConfigAsync(ChangeLanguageRequest request) {
            // The write comes before the reload so the reload below reads the changed language.
            serviceOptions.UpdateUserLanguage(request.Sid, request.Language);
            // The config is reloaded for the requesting user, so this returns that user's updated
            // UserConfig.
            userConfigManager?.LoadConfig(request.Sid);
            return Task.FromResult(userConfigManager?.UserConfig);
        }
    }
}
