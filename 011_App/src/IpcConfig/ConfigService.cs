/*
 * Answers configuration queries by delegating to injected config managers, profile manager, device
 * state and event registry, wrapping each synchronous result in an already completed task; the
 * user-config methods first load a sid into the shared UserConfigManager and then return that
 * manager's current UserConfig.
 */
using DeviceState;
using EventSubscriptions;
using ProfileSync;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.SwgAlwaysOn;
using System.Threading.Tasks;

namespace IpcConfig
{

    public class ConfigService : IConfigSvc
    {
        private GlobalConfigManager _globalConfig;
        private UserConfigManager _userConfig;
        private UserProfileManager _userProfileManager;
        private IDeviceContextState _deviceContextState;
        private IEventRegistry _eventRegistry;

        /// <summary>
        /// The event registry is optional; when it is null, IsConnectedToTrustedNetwork reports
        /// false.
        /// </summary>
        public ConfigService(GlobalConfigManager _globalConfig,
                             UserConfigManager _userConfig,
                             UserProfileManager _userProfileManager,
                             IDeviceContextState _deviceContextState,
                             IEventRegistry _eventRegistry = null)
        {
            this._globalConfig = _globalConfig;
            this._userConfig = _userConfig;
            this._userProfileManager = _userProfileManager;
            this._deviceContextState = _deviceContextState;
            this._eventRegistry = _eventRegistry;
        }

        public Task<GlobalConfig> GetGlobalConfig()
        {
            // A null global manager yields a completed task holding null rather than an exception.
            return Task.FromResult(_globalConfig?.GlobalConfig);
        }

        public Task<bool> IsSwgEnabled()
        {
            // Without device state, SWG is reported as disabled.
            return Task.FromResult(_deviceContextState?.IsSwgEnabled ?? false);
        }

        public Task<UserConfig> GetUserConfig(string sid)
        {
            _userConfig.LoadConfig(sid);
            // The result is read from the shared manager after loading, so it reflects the sid
            // loaded there most recently.
            return Task.FromResult(_userConfig?.UserConfig);
        }

        public Task<UserConfig> UpdateUserLanguageConfigAsync(ChangeLanguageRequest language)
        {
       
            // Reloads the requesting user's config, so the returned config carries the new language.
            _userProfileManager.SetSelectedLanguage(language.Sid, language.Language);
            _userConfig?.LoadConfig(language.Sid);

            return Task.FromResult(_userConfig?.UserConfig);
        }

		public Task<bool> IsConnectedToTrustedNetwork()
		{
            return Task.FromResult(_eventRegistry?.IsConnected() ?? false);
        }
	}
}
