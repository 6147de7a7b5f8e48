/*
 * Keeps the user's profile settings in memory, loads and saves them through encrypted file
 * storage, and pushes their values out to the service configuration, the shared service settings,
 * the trusted-network monitor and the UI. LoadUserProfile has to run first, because it sets the
 * storage and user id that saving needs; until then SaveSettings2 keeps changes in memory only.
 * Changes arrive in two ways: MergeUserProfile takes a whole profile from the client and drops it
 * if it is older than the current one, and ApplyPlatformSettings merges platform values one
 * setting at a time. Both end in SaveSettings2, which stamps the sync time, writes the file, syncs
 * the user config and registry, and can notify the profile client. A shared lock orders these
 * writes, and token refreshes also persist the new session.
 */
#region Using Directives
using System;
using System.IO;
using System.Linq;
using App.Ipc;
using ConfigManagerApi.Constants;
using DeviceState;
using NLog;
using Newtonsoft.Json;
using TrustedNetworks;
using DorlaTor.Core;
using DorlaTor.Core.Configuration;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Security;
using DorlaTor.Core.Storage;
using DorlaTor.Core.SwgAlwaysOn;
using DorlaTor.Core.WebApiForSmb.AppSync;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Service;
using DorlaTor.Agent.Analytics;
using SelfProtectionGate;
using ServiceConfiguration;
using SessionMonitoring;
using SettingMerging;
using SettingsStorage;
using UserProfileMigration;
using Constants = DorlaTor.Core.Constants;
using ConfigurationManager = DorlaTor.Core.Configuration.ConfigurationManager;
#endregion

namespace ProfileSync
{
    /// <summary>
    /// Holds one current UserProfile and acts as the profile-sync target that applies incoming
    /// profiles and platform settings to it.
    /// </summary>
    public class UserProfileManager : IProfileSyncTarget
    {
        private static readonly Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Guards profile replacement and saving. Monitor locks are reentrant, so MergeUserProfile
        /// and DisableExtensiveLogs can call SaveSettings2 while they already hold this lock.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Null until LoadUserProfile runs. While it is null, SaveSettings2 returns early without
        /// writing anything.
        /// </summary>
        private FileStorage<UserProfile> _userProfileStorage;
        private readonly ServiceConfigService _lanBlocker;
        /// <summary>
        /// Set from the machine settings' Sid in LoadUserProfile. SaveUserConfig uses it as the key
        /// for loading and saving the user config.
        /// </summary>
        private string _solutionUserId;

        private readonly TrustedNetworkMonitor _trustedNetworkMonitor;
        private readonly YarkonEventReporter _eventReporter;
        private readonly IDeviceContextState _deviceContext;

        private readonly UserConfigManager _userConfigManager;
        private readonly IWifiScannerSvc _wifiScannerService;

        private readonly ISessionMonitor _sessionMonitor;

        private readonly ConfigurationManager _configurationManager;
        /// <summary>
        /// Optional. When it is absent, the anti-tampering value is still merged into the profile
        /// but is not applied anywhere.
        /// </summary>
        private AntiTamperGate _antiTamperingGuard;
        private string _userProfileDir;
        private readonly IHolder<ISvcToUiCallbacks> _connection;

        /// <summary>
        /// The profile client that SaveSettings2 notifies when it is asked to trigger a
        /// notification. It may be null, and then no notification is sent.
        /// </summary>
        private IUserProfileCallback _currentUserProfileClient;
        private UserProfile _userProfile;

        /// <summary>
        /// Exposed through GetNeedsSave and SetNeedsSave. Any save made with syncedWithSdpc set to
        /// true also turns it on, and saving never turns it off.
        /// </summary>
        private bool _enableSoftwareModeAlwaysOn;
        private event EventHandler OnProtocolChangedEvent;
        private event EventHandler OnDnsLeakFixChangedEvent;
        private event EventHandler OnSettingsSavedEvent;

        public AntiTamperGate GetAntiTamperingGuard()
        {
            return _antiTamperingGuard;
        }

        public void SetAntiTamperingGuard(AntiTamperGate value)
        {
            _antiTamperingGuard = value;
        }

        private IHolder<ISvcToUiCallbacks> Connection => _connection;

        /// <summary>
        /// Null when no connection holder was given, so callers use the null-conditional operator
        /// before calling into the UI.
        /// </summary>
        private ISvcToUiCallbacks UiCallbacks => Connection?.GetValue();

        internal IUserProfileCallback GetUserProfileCallback()
        {
            return _currentUserProfileClient;
        }

        internal void SetUserProfileCallback(IUserProfileCallback value)
        {
            _currentUserProfileClient = value;
        }

        public UserProfile GetCurrentUserProfile()
        {
            return _userProfile;
        }

        public void SetCurrentUserProfile(UserProfile value)
        {
            _userProfile = value;
        }

        public bool GetNeedsSave()
        {
            return _enableSoftwareModeAlwaysOn;
        }

        public void SetNeedsSave(bool value)
        {
            _enableSoftwareModeAlwaysOn = value;
        }

        public string GetUserProfileDir()
        {
            return _userProfileDir;
        }

        /// <summary>
        /// Also copies the directory into the device context. LoadUserProfile treats a null value
        /// set here as the client declining a profile when no file exists.
        /// </summary>
        public void SetUserProfileDir(string value)
        {
            _userProfileDir = value;
            _deviceContext.UserProfileDir = value;
        }

        public void AddProtocolChangedHandler(EventHandler handler)
        {
            OnProtocolChangedEvent += handler;
        }

        public void RemoveProtocolChangedHandler(EventHandler handler)
        {
            OnProtocolChangedEvent -= handler;
        }

        public void AddDnsLeakFixChangedHandler(EventHandler handler)
        {
            OnDnsLeakFixChangedEvent += handler;
        }

        public void RemoveDnsLeakFixChangedHandler(EventHandler handler)
        {
            OnDnsLeakFixChangedEvent -= handler;
        }

        public void AddProfileSavedHandler(EventHandler handler)
        {
            OnSettingsSavedEvent += handler;
        }

        public void RemoveProfileSavedHandler(EventHandler handler)
        {
            OnSettingsSavedEvent -= handler;
        }

        /// <summary>
        /// Only this constructor subscribes to token refreshes. Optional dependencies left null are
        /// skipped where the code uses ?. on them and used directly everywhere else.
        /// </summary>
        public UserProfileManager(IDeviceContextState deviceContext,
            UserConfigManager UserConfigManager, IWifiScannerSvc wifiSvc,
            ServiceConfigService lanBlocker = null, TrustedNetworkMonitor trustedNetworkMonitor = null, YarkonEventReporter eventReporter = null,
            IHolder<ISvcToUiCallbacks> connection = null, ISessionMonitor sessionMonitor = null,
            ConfigurationManager configurationManager = null)
        {
            _userProfileDir = string.Empty;
            _configurationManager = configurationManager;
            _lanBlocker = lanBlocker;
            _sessionMonitor = sessionMonitor;
            _trustedNetworkMonitor = trustedNetworkMonitor;
            _wifiScannerService = wifiSvc;
            _eventReporter = eventReporter;
            _deviceContext = deviceContext;
            _userConfigManager = UserConfigManager;
            _deviceContext.OnTokensRefreshed += OnTokensRefreshed;

            _connection = connection;
        }

        /// <summary>
        /// Leaves every dependency null. Only the profile directory is initialised, to an empty
        /// string.
        /// </summary>
        public UserProfileManager()
        {
            _userProfileDir = string.Empty;
        }

        /// <summary>
        /// Returns false only when there is no profile file and the client sent a null profile
        /// directory. A profile file that cannot be loaded throws; every other path loads a
        /// profile, or a fresh empty one when there is no file, and returns true.
        /// </summary>
        internal Boolean LoadUserProfile(SettingsStore machineSettings)
        {
            // The cast requires the storage returned for UserProfile to be a FileStorage, and
            // throws an InvalidCastException if it is some other type.
            _userProfileStorage = (FileStorage<UserProfile>)machineSettings.GetStorage<UserProfile>();
            _solutionUserId = machineSettings.Sid;
            Logger.Info("Loading user profile from: " + _userProfileStorage.OutputFilePath);

            try
            {
                // Migration failure is not fatal. Loading goes on with whatever format is on disk,
                // and DeserializeSettings throws if that format cannot be read.
                if (UserProfileMigrator.TryMigrateToEncrypted(_userProfileStorage))
                {
                    Logger.Info("UserProfile migration to encrypted format completed");
                }
            }
            catch (Exception migrationEx)
            {
                Logger.Warn(migrationEx, "Migration to encrypted format failed, continuing with existing format");
            }

            // Runs before the existence check. A stale XML file beside the profile is therefore
            // removed even when loading then stops early.
            RemoveLegacyXmlSettingsFile();

            // Both constructors start the directory as an empty string, so this branch is reached
            // only after SetUserProfileDir(null) was called.
            if (!File.Exists(_userProfileStorage.OutputFilePath) && _userProfileDir == null) {
                Logger.Warn($"UserProfileDir explicitly null from client; skipping profile load for {_userProfileStorage.OutputFilePath}, sid={machineSettings.Sid}");
                return false;
            }

            SetCurrentUserProfile(DeserializeSettings());

            // Runs before the anti-tampering guard is applied, so the loaded profile already
            // matches the service's logging state when other code reads it.
            EnforceJsonExtensivelyCollectedLoggingPreference();
            ApplyAntiTamperingSetting();
            return true;
        }

        internal void ApplyAntiTamperingSetting()
        {
            var guard = GetAntiTamperingGuard();
            if (guard == null)
            {
                return;
            }

            // Treats a missing setting or a null profile as false, so the guard is switched off
            // unless the profile explicitly turns anti-tampering on.
            bool antiTampering = GetCurrentUserProfile()?.AntiTampering?.Value == true;
            guard.SetAntiTampering(antiTampering);
        }

        /// <summary>
        /// The service-wide setting wins over the stored profile. For example, if the profile has
        /// no ExtensiveLogsCollection, it counts as false. If the service value is true, the
        /// profile gets a new setting with Value true and Enforced false, keeping whatever Enforced
        /// flag was there before.
        /// </summary>
        private void EnforceJsonExtensivelyCollectedLoggingPreference()
        {
            if (GetCurrentUserProfile() == null) return;

            bool activeJsonLoggingState = DorlaTor.Service.ServiceSettings.Instance.ExtensiveLogsCollection.GetValueOrDefault(false);

            if ((GetCurrentUserProfile().ExtensiveLogsCollection?.Value ?? false) != activeJsonLoggingState)
            {
                GetCurrentUserProfile().ExtensiveLogsCollection = new UserProfileSetting<bool>
                {
                    Enforced = GetCurrentUserProfile().ExtensiveLogsCollection?.Enforced ?? false,
                    Value = activeJsonLoggingState
                };
            }
        }

        /// <summary>
        /// Does nothing when there is no profile or the incoming tenant is empty. A profile with no
        /// stored tenant is kept as it is, and its TenantId is not filled in here. The new profile
        /// is not saved by this method.
        /// </summary>
        internal void EnforceTenantContinuityAndReset(string tenantId)
        {
            if (GetCurrentUserProfile() == null || string.IsNullOrEmpty(tenantId)) return;

            string oldTenantId = GetCurrentUserProfile().TenantId;
            if (!string.IsNullOrEmpty(oldTenantId) && oldTenantId != tenantId)
            {
                Logger.Warn($"TENANT SWITCH DETECTED: {oldTenantId} -> {tenantId}. Resetting tenant-specific settings.");

                // Specifically preserved for the user across tenant switches
                SetCurrentUserProfile(new UserProfile()
                {
                    ProtocolType = GetCurrentUserProfile().ProtocolType,
                    ConnectOnLaunch = GetCurrentUserProfile().ConnectOnLaunch,
                    NotifyVPNStateChange = GetCurrentUserProfile().NotifyVPNStateChange,
                    AutomaticUpdates = GetCurrentUserProfile().AutomaticUpdates,
                    ShowIASecurityNotifications = GetCurrentUserProfile().ShowIASecurityNotifications,
                    UserName = GetCurrentUserProfile().UserName,
                    TenantId = tenantId, // Update to current tenant
                });

                Logger.Info($"Tenant-specific settings (UserProfile) have been reset. User preferences and session info preserved.");

                // The rebuilt profile has no AntiTampering setting, so the guard is switched off
                // until a later platform merge turns it on again.
                ApplyAntiTamperingSetting();
            }
        }

        /// <summary>
        /// A failure to load or decrypt is logged and thrown on, so no empty profile stands in for
        /// the file on disk and a later save cannot overwrite it.
        /// </summary>
        private UserProfile DeserializeSettings()
        {
            try
            {
                UserProfile userprofile = _userProfileStorage.LoadEncryptedUserProfile();
                return userprofile;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Error deserializing settings");
                throw;
            }
        }

        /// <summary>
        /// Acts only on a fully qualified local directory. Empty values, relative paths and paths
        /// that start with two backslashes (UNC shares) are left alone. Errors are swallowed, and
        /// only the exception type is logged.
        /// </summary>
        private void RemoveLegacyXmlSettingsFile()
        {
            try
            {
                string setting_folder = _userProfileDir;
                if (string.IsNullOrWhiteSpace(setting_folder) ||
                    !Path.IsPathFullyQualified(setting_folder))
                {
                    return;
                }

                string full_setting_folder = Path.GetFullPath(setting_folder);
                if (full_setting_folder.StartsWith("\\\\", StringComparison.Ordinal))
                {
                    return;
                }

                // Path.GetFileName keeps only the last path segment. A product name that contains
                // separators therefore cannot point the delete outside the profile folder.
                string legacy_file_name = Path.GetFileName(DorlaTorProcess.ProductName.ToLowerInvariant() + "_settings_new.xml");
                string legacy_settings_path = Path.Combine(full_setting_folder, legacy_file_name);
                if (!File.Exists(legacy_settings_path))
                {
                    return;
                }

                File.Delete(legacy_settings_path);
                Logger.Info($"Removed the legacy XML settings file {legacy_file_name}");
            }
            catch (Exception ex)
            {
                Logger.Warn($"Could not remove the legacy XML settings file: {ex.GetType().Name}");
            }
        }

        /// <summary>
        /// Works on a fresh UserConfigManager rather than the shared one, and reads and writes the
        /// config of the given sid, not the loaded user's config.
        /// </summary>
        public void SetSelectedLanguage(string userSid, string cultureId)
        {
            lock (_lock)
            {
                UserConfigManager configManager = new UserConfigManager();
                configManager.LoadConfig(userSid);
                configManager.UserConfig.SelectedLanguage = cultureId;
                configManager.SaveConfig(userSid, configManager.UserConfig);
            }
        }

        // Syncs the current UserProfile into the user config
        internal void SaveUserConfig()
        {
            // The selected language and, when needed, the device id are read from the stored
            // config before it is rebuilt, so that these values survive the rebuild from the
            // profile.
            bool userConfigLoaded = _userConfigManager.LoadConfig(_solutionUserId);
            UserConfig userConfigLoad = _userConfigManager.UserConfig;
            string selectedLanguage = userConfigLoad?.SelectedLanguage ?? string.Empty;

            string newUserConfigDeviceId = _deviceContext.DeviceId;

            // The non-short-circuit & evaluates both operands, which here are plain bools. The
            // stored device id is used only when the device context has none and the config load
            // succeeded.
            if (string.IsNullOrEmpty(newUserConfigDeviceId) & userConfigLoaded)
            {
                newUserConfigDeviceId = userConfigLoad?.DeviceId;
            }

            // Rebuilds the whole config from the current profile. Any config field that
            // createUserConfig does not take from these three inputs is not carried over from the
            // loaded config.
            userConfigLoad = UserConfigManager.createUserConfig(newUserConfigDeviceId, GetCurrentUserProfile(), selectedLanguage);
            _userConfigManager.SaveConfig(_solutionUserId, userConfigLoad);
        }

        /// <summary>
        /// Saves the current profile under the lock. Any exception from writing, handlers, the
        /// config sync or the registry is logged and swallowed. The notification sits in finally,
        /// so the client is still told about the profile even when the save failed.
        /// </summary>
        public void SaveSettings2(bool triggerNotification = false, bool syncedWithSdpc = false)
        {
            lock (_lock)
            {
                Logger.Trace($"SaveSettings({syncedWithSdpc}, {_userProfile}) => {_userProfileStorage}");
                if (_userProfileStorage == null)
                {
                    Logger.Warn("[PreLogin] Skipping SaveSettings - _userProfileStorage not initialized (Session0 flow). Data preserved in-memory for later restoration.");
                    return;
                }
                try
                {
                    // The stamp is set before writing. MergeUserProfile compares against this
                    // value, so any profile the client built before this save is later rejected as
                    // stale.
                    GetCurrentUserProfile().LastSyncedDateTimeUtc = DateTime.UtcNow;
                    _enableSoftwareModeAlwaysOn |= syncedWithSdpc;

                    _userProfileStorage.SaveEncryptedUserProfile(_userProfile, false);

                    // Saved handlers run before the user config and registry are updated. An
                    // exception in a handler skips both and goes to the catch.
                    OnSettingsSavedEvent?.Invoke(this, EventArgs.Empty);
                    SaveUserConfig();
                    // Mirrors AutomaticUpdates into the machine registry under SOFTWARE plus the
                    // product name. It is written only after the profile file and user config are
                    // saved.
                    RegistryManager.SetValue("SOFTWARE\\" + DorlaTorProcess.ProductName, Constants.AutomaticUpdatesRegVal,
                        GetCurrentUserProfile().AutomaticUpdates);
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "Failed to save profile settings.");
                }
                finally
                {
                    if (triggerNotification)
                    {
                        GetUserProfileCallback()?.OnUserProfileChanged(new OnUserProfileChangedArgs
                        {
                            userProfile = _userProfile,
                            syncedWithSdpc = syncedWithSdpc,
                        });
                    }
                }
            }
        }

        /// <summary>
        /// The "last" values are captured before the lock and before the profile may be replaced.
        /// They are the baseline for the side effects after the lock. These side effects are
        /// skipped when the incoming profile is rejected as stale.
        /// </summary>
        public void MergeUserProfile(UserProfile profile)
        {
            UserProfileSetting<bool> lasttrustedwifi = GetCurrentUserProfile().TrustedWifi;
            UserProfileSetting<bool> lastautowifiSecurity = GetCurrentUserProfile().AutoWifiSecurity;
            UserProfileSetting<bool> lastjsonLogsCollection = GetCurrentUserProfile().ExtensiveLogsCollection;
            UserProfileSetting<bool> lastSecurityNotifications = GetCurrentUserProfile().ShowIASecurityNotifications;
            UserProfileSetting<bool> lastKillSwitch = GetCurrentUserProfile().KillSwitch;
            UserProfileSetting<bool> lastLanBlock = GetCurrentUserProfile().BlockLanWhenConnectedToVpn;

            lock (_lock)
            {
                Logger.Trace($"{GetCurrentUserProfile().LastSyncedDateTimeUtc} ?=? {profile.LastSyncedDateTimeUtc}");
                // Accepts the incoming profile when its sync time is equal to or later than the
                // current one. For example, with the current profile stamped at T and the incoming
                // one at T plus 5 minutes, it is applied; at T minus 5 minutes, the method returns
                // and none of the side effects below run.
                if (GetCurrentUserProfile().LastSyncedDateTimeUtc <= profile.LastSyncedDateTimeUtc)
                {
                    // Has to run before the profile is replaced, because it compares the current
                    // profile with the incoming one.
                    ReportSettingChange(profile);

                    Logger.Trace($"{GetCurrentUserProfile().ProtocolType} ?!= {profile.ProtocolType}");
                    bool protocolChanged = profile.ProtocolType != GetCurrentUserProfile().ProtocolType;
                    ProtocolType previousProtocol = GetCurrentUserProfile().ProtocolType;

                    // The incoming object itself becomes the current profile. From here on,
                    // profile and GetCurrentUserProfile() are the same instance, which
                    // SaveSettings2 then stamps and writes.
                    SetCurrentUserProfile(profile);

                    if (protocolChanged)
                    {
                        Logger.Info($"Protocol changed: {previousProtocol} -> {GetCurrentUserProfile().ProtocolType}");
                        OnProtocolChangedEvent?.Invoke(this, EventArgs.Empty);
                    }

                    SaveSettings2(true);
                }
                else
                {
                    return;
                }
            }

            // These side effects run outside the lock. Each compares a value captured at the start
            // of the method with the new profile, and acts only when the value actually changed.
            SetTrustedSsids(GetCurrentUserProfile().TrustedWifiNetworks?.ToArray());
            _lanBlocker.EnableAlwaysOn((bool)GetCurrentUserProfile().AlwaysOnEnabled);

            // Compares the service's live DNS leak state with the new profile rather than with the
            // captured value, so a service that has drifted is corrected even when the profile did
            // not change.
            if (_lanBlocker.IsDnsLeakFixEnabled().GetAwaiter().GetResult() != (bool)profile.DnsLeakFix)
            {
                _lanBlocker.EnableDnsLeakFix((bool)GetCurrentUserProfile().DnsLeakFix);
                OnDnsLeakFixChangedEvent?.Invoke(this, EventArgs.Empty);
            }

            if ((bool)lasttrustedwifi != (bool)profile.TrustedWifi)
            {
                EnableTrustedWifiNetworks((bool)profile.TrustedWifi);
            }

            if ((bool)lastautowifiSecurity != (bool)profile.AutoWifiSecurity)
            {
                EnableAutoWifiSecurity((bool)profile.AutoWifiSecurity);
            }

            if ((bool)lastjsonLogsCollection != (bool)profile.ExtensiveLogsCollection)
            {
                EnableExtensiveLogsCollection((bool)profile.ExtensiveLogsCollection);
            }

            // Turning extensive logs on closes the session monitor, and turning them off opens it.
            // If the value did not change, the monitor is left alone.
            var oldJsonValue = lastjsonLogsCollection?.Value ?? false;
            var newJsonValue = (bool)profile.ExtensiveLogsCollection;
            if (!oldJsonValue && newJsonValue)
            {
                _sessionMonitor?.Close();
            }
            else if (oldJsonValue && !newJsonValue)
            {
                _sessionMonitor?.Open();
            }

            if ((bool)lastSecurityNotifications != (bool)profile.ShowIASecurityNotifications)
            {
                DorlaTor.Service.ServiceSettings.Instance.EnableSecurityNotifications = profile.ShowIASecurityNotifications?.Value ?? true;
                Logger.Info($"User changed security notifications via UI: {profile.ShowIASecurityNotifications?.Value}");
            }

            // Kill switch and LAN blocker are only pushed when the service returns a settings
            // object. The change check here only compares the captured value with the new one.
            if(_lanBlocker.GetKillSwitchSettings() != null && (bool)lastKillSwitch != (bool)profile.KillSwitch)
            {
                SetKillSwitch((bool)profile.KillSwitch);
            }

            if (_lanBlocker.GetLanBlockerSettings() != null && (bool)lastLanBlock != (bool)profile.BlockLanWhenConnectedToVpn)
            {
                SetLanBlocker((bool)profile.BlockLanWhenConnectedToVpn);
            }
        }

        private void EnableExtensiveLogsCollection(bool enabled)
        {
            _lanBlocker.SetExtensiveLogsCollection(enabled);
        }

        /// <summary>
        /// Always tells the service to stop extensive logs. The profile is then changed and saved,
        /// with a notification, only if it currently has the setting on.
        /// </summary>
        public void DisableExtensiveLogs()
        {
            _lanBlocker.SetExtensiveLogsCollection(false);

            lock (_lock)
            {
                if (GetCurrentUserProfile()?.ExtensiveLogsCollection?.Value != true)
                {
                    return;
                }
                else
                {
                    GetCurrentUserProfile().ExtensiveLogsCollection = (UserProfileSetting<bool>)false;
                    SaveSettings2(true);
                }
            }
        }

        private void EnableAutoWifiSecurity(bool enabled)
        {
            _lanBlocker.EnableAutoWifiSecurity(enabled);
        }

        /// <summary>
        /// Updates the shared service flag first, then tells the UI if a UI connection is present.
        /// </summary>
        private void EnableTrustedWifiNetworks(bool enabled)
        {
            DorlaTor.Service.ServiceSettings.Instance.TrustedSsidsEnabled = enabled;
            UiCallbacks?.OnTrustedWifiNetworksEnabled(enabled);
        }

        /// <summary>
        /// Reports one settings event for each of six toggles (always-on, connect on launch,
        /// notifications, automatic updates, Wi-Fi security, trusted networks). The event name says
        /// enable or disable according to the incoming value.
        /// </summary>
        private void ReportSettingChange(UserProfile userProfile)
        {
            if ((bool)GetCurrentUserProfile().AlwaysOnEnabled != (bool)userProfile.AlwaysOnEnabled)
            {
                _eventReporter.ReportEvent(ReportingEvent.BuildSettingsEvent("Network Settings",
                    (bool)userProfile.AlwaysOnEnabled ?
                    "settings|network|enable_always_on" :
                    "settings|network|disable_always_on")); // #Settings #AlwaysOn
            }

            if ((bool)GetCurrentUserProfile().ConnectOnLaunch != (bool)userProfile.ConnectOnLaunch)
            {
                _eventReporter.ReportEvent(ReportingEvent.BuildSettingsEvent("General Settings",
                  (bool)userProfile.ConnectOnLaunch ?
                  "settings|general|enable_connect_on_launch" :
                  "settings|general|disable_connect_on_launch")); // #Settings #AutoConnect
            }

            if ((bool)GetCurrentUserProfile().NotifyVPNStateChange != (bool)userProfile.NotifyVPNStateChange)
            {
                _eventReporter.ReportEvent(ReportingEvent.BuildSettingsEvent("General Settings",
                  (bool)userProfile.NotifyVPNStateChange ? "settings|general|enable_notifications" :
                      "settings|general|disable_notifications")); // #Settings #Notifications
            }

            if ((bool)GetCurrentUserProfile().AutomaticUpdates != (bool)userProfile.AutomaticUpdates)
            {
                _eventReporter.ReportEvent(ReportingEvent.BuildSettingsEvent("General Settings",
                  (bool)userProfile.AutomaticUpdates ? "settings|general|enable_automatic_updates" :
                  "settings|general|disable_automatic_updates")); // #Settings #AutomaticUpdates
            }

            if ((bool)GetCurrentUserProfile().AutoWifiSecurity != (bool)userProfile.AutoWifiSecurity)
            {
                _eventReporter.ReportEvent(ReportingEvent.BuildSettingsEvent("Network Settings",
                  (bool)userProfile.AutoWifiSecurity ?
                  "settings|network|enable_wifi_security" :
                  "settings|network|disable_wifi_security")); // #Settings #WifiSecurity
            }

            if ((bool)GetCurrentUserProfile().TrustedWifi != (bool)userProfile.TrustedWifi)
            {
                _eventReporter.ReportEvent(ReportingEvent.BuildSettingsEvent("Network Settings",
                  (bool)userProfile.TrustedWifi ?
                  "settings|network|enable_trusted_networks" :
                  "settings|network|disable_trusted_networks")); // #Settings #TrustedWifi
            }
        }

        /// <summary>
        /// Merges the platform payload into the current profile, then saves with a notification.
        /// syncedWithSdpc is true here, so the flag read by GetNeedsSave is set.
        /// </summary>
        public void ApplyPlatformSettings(AppSettings newAppSettings)
        {
            // update profile settings according to payload
            var settings = newAppSettings.GetMergedWinPlatformSettings();
            ProcessPlatformSettings(settings);

            // The lambda form lets NLog skip serializing the profile unless trace logging is
            // enabled. Sensitive data is removed before the text is logged.
            Logger.Trace(() => "Platform settings changed : " + LogDataSecurity.RemoveSensitiveData(JsonConvert.SerializeObject(GetCurrentUserProfile())));
            SaveSettings2(true, true);
        }

        /// <summary>
        /// Each setting is merged through SettingMerger.MergeSetting. Its result replaces the
        /// profile field, and its callback applies that setting to the service, the shared settings
        /// or the monitors. The order matters in a few places: TrustedWifi has to be final before
        /// the trusted SSID list is built, and the enforced list is cleared just before its merge.
        /// </summary>
        private void ProcessPlatformSettings(PlatformSettings newSettings)
        {
            bool platformDefaultProtocolChanged = false;
            GetCurrentUserProfile().DefaultProtocol = SettingMerger.MergeSetting(GetCurrentUserProfile().DefaultProtocol,
                new PlatformSetting<ProtocolType>
                {
                    EnforceClientValue = true,
                    Value = GetProtocolTypeFromString(newSettings.DefaultProtocol.Value)
                },
                (val) => platformDefaultProtocolChanged = true);

            // The protocol-changed event fires only if the current protocol is IKEv2, even though
            // only the default protocol was merged.
            if (platformDefaultProtocolChanged && GetCurrentUserProfile().ProtocolType == ProtocolType.Ikev2)
            {
                OnProtocolChangedEvent?.Invoke(this, EventArgs.Empty);
            }

            if (newSettings.ForcedUpdate != null)
                newSettings.ForcedUpdate.EnsureEnforced();
            GetCurrentUserProfile().ForcedUpdate = SettingMerger.MergeSetting(GetCurrentUserProfile().ForcedUpdate,
                newSettings.ForcedUpdate,
                (val) => { });

            GetCurrentUserProfile().AlwaysOnEnabled = SettingMerger.MergeSetting(GetCurrentUserProfile().AlwaysOnEnabled,
                newSettings.AlwaysOn,
                (val) =>
                {
                    _lanBlocker.EnableAlwaysOn(val.Value);
                    Autorun.Instance.Enable(val.Value, AutorunReason.TrayUi);
                });

            GetCurrentUserProfile().DisableSignOut = (bool)SettingMerger.MergeSetting((UserProfileSetting<bool>)GetCurrentUserProfile().DisableSignOut,
                newSettings.DisableSignOut,
                (val) => { });

            GetCurrentUserProfile().BlockUninstall = SettingMerger.MergeSetting(GetCurrentUserProfile().BlockUninstall,
                newSettings.BlockUninstall,
                (val) => { });

            GetCurrentUserProfile().AntiTampering = SettingMerger.MergeSetting(GetCurrentUserProfile().AntiTampering,
                newSettings.AntiTampering,
                (val) => { });
            // Applied every time, not only when the merge changes something, so the guard always
            // matches the merged value. A missing setting counts as false.
            GetAntiTamperingGuard()?.SetAntiTampering(GetCurrentUserProfile().AntiTampering?.Value ?? false);

            GetCurrentUserProfile().AutoWifiSecurity = SettingMerger.MergeSetting(GetCurrentUserProfile().AutoWifiSecurity,
                newSettings.AutomaticWiFiSecurity,
                (val) =>
                {
                    // Skips the service call when the shared settings already show the requested
                    // Wi-Fi security state.
                    if (IsAutoWifiSecurityEnabled() == val.Value)
                        return; // There is no change yet
                    EnableAutoWifiSecurity(val.Value);
                });

            GetCurrentUserProfile().ShowIASecurityNotifications = SettingMerger.MergeSetting(GetCurrentUserProfile().ShowIASecurityNotifications,
                newSettings.ShowIASecurityNotifications,
                (val) => {
                    // Sync IA notifications with platform settings
                    if (ServiceSettings.Instance.EnableSecurityNotifications != val.Value)
                    {
                        ServiceSettings.Instance.EnableSecurityNotifications = val.Value;
                    }
                });

            GetCurrentUserProfile().KillSwitch = SettingMerger.MergeSetting(GetCurrentUserProfile().KillSwitch,
                newSettings.KillSwitch,
                (val) =>
                {
                    SetKillSwitch(val.Value);
                });

            GetCurrentUserProfile().BlockLanWhenConnectedToVpn = SettingMerger.MergeSetting(GetCurrentUserProfile().BlockLanWhenConnectedToVpn,
                newSettings.BlockLanWhenConnectedToVpn,
                (val) =>
                {
                    SetLanBlocker(val.Value);
                });

            GetCurrentUserProfile().DnsLeakFix = SettingMerger.MergeSetting(GetCurrentUserProfile().DnsLeakFix,
                newSettings.DnsLeakStub,
                (val) => {
                    bool isEnabled = _lanBlocker.IsDnsLeakFixEnabled().GetAwaiter().GetResult();
                    if (val.Value != isEnabled)
                    {
                        _lanBlocker.EnableDnsLeakFix(val.Value);
                        OnDnsLeakFixChangedEvent?.Invoke(this, EventArgs.Empty);
                    }
                }
                );

            GetCurrentUserProfile().MtuDetectionEnabled = SettingMerger.MergeSetting(GetCurrentUserProfile().MtuDetectionEnabled,
                 newSettings.MtuDetectionEnabled,
                 (val) =>
                 {
                     bool args = _lanBlocker.IsMtuDetectionEnabled().GetAwaiter().GetResult();
                     if (val.Value != args)
                     {
                         _lanBlocker.EnableMtuDetection(val.Value);
                     }
                 });

            // Only the enforcement flag is merged here. The callback copies it onto the profile
            // setting and creates that setting first if it is missing.
            GetCurrentUserProfile().TrustedWiFiNetworksLocked = SettingMerger.MergeSetting(GetCurrentUserProfile().TrustedWiFiNetworksLocked,
                new PlatformSetting<bool>
                {
                    EnforceClientValue = newSettings.TrustedSSIDs.EnforceClientValue
                },
                (val) =>
                {
                    if (GetCurrentUserProfile().TrustedWiFiNetworksLocked == null)
                        GetCurrentUserProfile().TrustedWiFiNetworksLocked = new UserProfileSetting<bool>();
                    GetCurrentUserProfile().TrustedWiFiNetworksLocked.Enforced = val.EnforceClientValue;
                });

            // Built from the profile: the stored network list when trusted Wi-Fi is on, an empty
            // array otherwise. The merge result is thrown away, and only its callback has an
            // effect.
            var enforcedSsids = new UserProfileSetting<string[]>
            {
                Value = (bool)GetCurrentUserProfile().TrustedWifi ? GetCurrentUserProfile().TrustedWifiNetworks.ToArray() : new string[] { }
            };
            SetEnforcedTrustedSsids(null); // clear enforced list before checking if it is enforced
            SettingMerger.MergeSetting(enforcedSsids,
                newSettings.TrustedSSIDs,
                (val) =>
                {
                    // When the platform enforces the list, trusted Wi-Fi is switched on exactly
                    // when the list is non-empty, and the profile list is replaced. For example,
                    // an enforced empty array turns TrustedWifi off and clears the networks.
                    if (val.EnforceClientValue)
                    {
                        if (GetCurrentUserProfile().TrustedWifi == null)
                            GetCurrentUserProfile().TrustedWifi = new UserProfileSetting<bool>
                            {
                                Enforced = true,
                                Value = val.Value.Length != 0
                            };
                        else GetCurrentUserProfile().TrustedWifi.Value = (val.Value.Length != 0);

                        GetCurrentUserProfile().TrustedWifiNetworks = val.Value.ToList();
                    }

                    // The enforced list stays null unless the platform enforces it. Trusted Wi-Fi
                    // handling is enabled whenever the payload list is non-empty.
                    SetEnforcedTrustedSsids(val.EnforceClientValue ? val.Value : null);
                    EnableTrustedWifiNetworks(val.Value != null && val.Value.Length != 0);
                });

            if (newSettings.TrustedWiredNetworks != null)
                newSettings.TrustedWiredNetworks.EnsureEnforced();
            SettingMerger.MergeSetting<TrustedWiredNetworkSetting[]>(
                (UserProfileSetting<TrustedWiredNetworkSetting[]>)GetCurrentUserProfile().TrustedWiredNetworks?.ToArray(),
                newSettings.TrustedWiredNetworks,
                (val) =>
                {
                    if (val.EnforceClientValue)
                    {
                        GetCurrentUserProfile().TrustedWiredNetworks = val.Value?.ToList();
                    }

                    // The assignment stores the list in the shared settings and then passes that
                    // same value to the monitor, enforced or not.
                    _trustedNetworkMonitor.UpdateTrustedWiredSettings(ServiceSettings.Instance.TrustedWiredNetworks = val.Value);
                });

            if (newSettings.TrustedWebServers != null)
                newSettings.TrustedWebServers.EnsureEnforced();
            SettingMerger.MergeSetting<TrustedWebServer[]>(
                (UserProfileSetting<TrustedWebServer[]>)GetCurrentUserProfile().TrustedWebServers?.ToArray(),
                newSettings.TrustedWebServers,
                (val) =>
                {
                    if (val.EnforceClientValue)
                    {
                        GetCurrentUserProfile().TrustedWebServers = val.Value?.ToList();
                        ServiceSettings.Instance.TrustedWebServers = val.Value;
                    }
                });

            GetCurrentUserProfile().TrustedWiredNetworksEnabled = SettingMerger.MergeSetting(GetCurrentUserProfile().TrustedWiredNetworksEnabled,
                newSettings.TrustedWiredNetworksEnabled,
                (val) =>
                {
                    _trustedNetworkMonitor.SetEnabled(ServiceSettings.Instance.TrustedWiredNetworksEnabled = val.Value);
                });

            // Copied straight from the payload without merging, so the platform value always
            // replaces the profile value when one is present.
            if (newSettings.SignOutOnIdle != null)
                GetCurrentUserProfile().SignOutOnIdle = newSettings.SignOutOnIdle.Value;

            if (newSettings.HiddenResetAgentButton != null)
                newSettings.HiddenResetAgentButton.EnsureEnforced();
            GetCurrentUserProfile().HiddenResetAgentButton = SettingMerger.MergeSetting(GetCurrentUserProfile().HiddenResetAgentButton,
                newSettings.HiddenResetAgentButton,
                (val) => { });

            GetCurrentUserProfile().AutomaticUpdates = SettingMerger.MergeSetting(GetCurrentUserProfile().AutomaticUpdates,
                newSettings.AutomaticUpdates,
                (val) => { });

            GetCurrentUserProfile().NotifyVPNStateChange = SettingMerger.MergeSetting(GetCurrentUserProfile().NotifyVPNStateChange,
                newSettings.NotifyConnectDisconnect,
                (val) => { });

            GetCurrentUserProfile().ConnectOnLaunch = SettingMerger.MergeSetting(GetCurrentUserProfile().ConnectOnLaunch,
                newSettings.ConnectOnLaunch,
                (val) => { });
        }

        /// <summary>
        /// The match ignores case. For example, "OpenVPN" becomes OpenVPN, while null, "ikev2" or
        /// any other text falls back to WireGuard.
        /// </summary>
        private static ProtocolType GetProtocolTypeFromString(string dataToUpdate)
        {
            switch (dataToUpdate?.ToLowerInvariant())
            {
                case "wireguard":
                    return ProtocolType.WireGuard;
                case "openvpn":
                    return ProtocolType.OpenVPN;
                default:
                    return ProtocolType.WireGuard;
            }
        }

        /// <summary>
        /// Reads the service's kill switch settings synchronously and writes them back only when
        /// the enabled state differs. A missing state counts as false, so asking for false against
        /// a null state writes nothing. If the service has no settings object, nothing happens.
        /// </summary>
        public void SetKillSwitch(Boolean isEnable)
        {
            KillSwitchSettings settings = _lanBlocker.GetKillSwitchSettings().GetAwaiter().GetResult();
            if (settings != null)
            {
                bool settingChanged = false;

                if (isEnable != settings.IsKillSwitchEnabled.GetValueOrDefault())
                {
                    settings.IsKillSwitchEnabled = isEnable;
                    settingChanged = true;
                }

                if (settingChanged)
                {
                    _lanBlocker.SetKillSwitchSettings(settings);
                }
            }
        }

        /// <summary>
        /// Same read-compare-write pattern as SetKillSwitch, applied to the LAN blocker enabled
        /// state.
        /// </summary>
        public void SetLanBlocker(Boolean isEnable)
        {
            LanBlockerSettings settings = _lanBlocker.GetLanBlockerSettings().GetAwaiter().GetResult();
            if (settings != null)
            {
                bool settingChanged = false;

                if (isEnable != settings.IsLanBlockerEnabled.GetValueOrDefault())
                {
                    settings.IsLanBlockerEnabled = isEnable;
                    settingChanged = true;
                }

                if (settingChanged)
                {
                    _lanBlocker.SetLanBlockerSettings(settings);
                }
            }
        }

        /// <summary>
        /// Subscribed only by the full constructor. The new session is protected before it is
        /// stored. With a loaded profile it is saved there and mirrored to the key-value store;
        /// otherwise it is written directly into the session user's profile file. Every failure is
        /// logged and swallowed.
        /// </summary>
        private void OnTokensRefreshed(object sender, Session oldSession, Session newSession)
        {
            try
            {
                if (newSession != null)
                {
                    string protectedSession = StringProtection.Protect(newSession.ToString());
                    if (GetCurrentUserProfile() != null)
                    {
                        Logger.Info("onTokensRefreshed: changing the user-profile session object. newSession: " + LogDataSecurity.RemoveSensitiveData(newSession.ToString()) +
                            ", oldSession: " + (oldSession != null ? LogDataSecurity.RemoveSensitiveData(oldSession.ToString()) : null));
                        GetCurrentUserProfile().ProtectedSdpSession = protectedSession;
                        // Saves without a notification. If storage is not set up yet,
                        // SaveSettings2 returns early, but the key-value store below is still
                        // updated.
                        SaveSettings2(false, false);
                        _configurationManager?.KeyValueStorage.setValue(CMKeyValueDomain.User, "protected_sdp_session", protectedSession);
                    }
                    else
                    {
                        Logger.Warn("onTokensRefreshed: CurrentUserProfile is null, saving directly to storage. newSession: " + LogDataSecurity.RemoveSensitiveData(newSession.ToString()) +
                            ", oldSession: " + (oldSession != null ? LogDataSecurity.RemoveSensitiveData(oldSession.ToString()) : null));
                        SaveSessionToUserProfileStorage(protectedSession);
                    }
                }
                else
                {
                    Logger.Warn("onTokensRefreshed: newSession is null. Old session: " + (oldSession != null ? LogDataSecurity.RemoveSensitiveData(oldSession.ToString()) : null));
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to process new session object");
            }
        }

        /// <summary>
        /// Writes into the profile file of the session's user, not the loaded profile. Nothing is
        /// written when that user is unknown or has no profile file yet, so no new file is created
        /// here.
        /// </summary>
        private void SaveSessionToUserProfileStorage(string accessToken)
        {
            lock (_lock)
            {
                string userSid = _deviceContext.SessionUserSid;
                if (string.IsNullOrEmpty(userSid))
                {
                    Logger.Warn("SaveSessionToUserProfileStorage: SessionUserSid is null or empty, cannot persist");
                    return;
                }

                var userStorage = FileStorage<UserProfile>.ForSid(userSid);
                if (!File.Exists(userStorage.OutputFilePath))
                {
                    Logger.Warn($"SaveSessionToUserProfileStorage: no profile at {userStorage.OutputFilePath}");
                    return;
                }

                // The whole profile is loaded and saved again so that every other stored field is
                // kept and only the session changes.
                var profile = userStorage.LoadEncryptedUserProfile();
                profile.ProtectedSdpSession = accessToken;
                userStorage.SaveEncryptedUserProfile(profile, false);
                Logger.Info("SaveSessionToUserProfileStorage: persisted refreshed session to UserProfile");

                _configurationManager?.KeyValueStorage.setValue(CMKeyValueDomain.User, "protected_sdp_session", accessToken);
            }
        }

        public void SetUserSid(string sid)
        {
            _deviceContext.UserSid = sid;
        }

        /// <summary>
        /// These static helpers only read or write the process-wide ServiceSettings instance, so
        /// they affect every caller that uses it.
        /// </summary>
        internal static void SetTrustedSsids(string[] ssids)
        {
            ServiceSettings.Instance.TrustedSsids = ssids;
        }

        internal static bool IsAutoWifiSecurityEnabled()
        {
            return ServiceSettings.Instance.AutoWifiSecurityEnabled;
        }

        internal static void SetEnforcedTrustedSsids(string[] ssids)
        {
            ServiceSettings.Instance.EnforcedTrustedSsids = ssids;
        }
    }
}
