/*
 * Keeps one in-memory UserProfile for the service, reads it from encrypted file storage, and
 * writes it back together with the user config file and an automatic-updates registry value.
 * LoadProfile must run first: it opens the storage, tries an encrypted-format migration, and on
 * first use imports a legacy settings file. Two inbound paths change the profile afterwards.
 * ApplyProfileUpdate takes a synced profile when its timestamp is not older than the local one,
 * and ApplyAppSettings merges server-enforced platform settings. Both then push changed values to
 * the FirewallController, the ServiceSettings singleton and the TrustedServerManager, and raise
 * the protocol and DNS events. Token refreshes from the VPN client store the protected session and
 * save.
 */
using System;
using System.IO;
using System.Linq;
using App.ServiceState;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Security;
using DorlaTor.Core.Settings;
using DorlaTor.Core.Storage;
using DorlaTor.Core.SwgAlwaysOn;
using DorlaTor.Core.WebApiForSmb.AppSync;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Service;

namespace App.UserProfiles
{
    /// <summary>
    /// Holds the service-side user profile: loads and migrates it, persists it, and applies
    /// synced and platform-enforced settings to the service components.
    /// </summary>
    public class UserProfileService : ProfileServiceBase
    {
        private static readonly Logger LOGGER = LogManager.GetCurrentClassLogger();
        
        // Locks for thread-safe operations
        private readonly object SETTINGS_LOCK = new object();
        /// <summary>
        /// Serializes saves, the merge in ApplyProfileUpdate and language writes to the user
        /// config. Because C# lock is re-entrant, ApplyProfileUpdate can call SaveProfile while it
        /// already holds this lock.
        /// </summary>
        private readonly object OPERATION_LOCK = new object();
        
        // Business logic dependencies
        private FileStorage<UserProfile> _userProfileStorage;
        /// <summary>
        /// Holds the user config that _updateUserSettings reloads from _settingsDir and rewrites
        /// from the profile on every successful save.
        /// </summary>
        private readonly UserConfigManager _userConfigManager;
        private readonly IWifiScannerSvc _wifiScannerSvc;
        /// <summary>
        /// Set in LoadProfile to the value returned by storageProvider.GetSid(), and passed as the
        /// directory to LoadConfig and SaveConfig. It stays null until LoadProfile runs.
        /// </summary>
        private string _settingsDir;
        /// <summary>
        /// Starts empty rather than null. It is the folder searched for the legacy settings file
        /// and the old tenant folder during import, and SetUserProfileDir mirrors it to the VPN
        /// client.
        /// </summary>
        private string m_UserProfileDir = string.Empty;
        
        // Core components
        private readonly IVpnClient _userAccountManager;
        /// <summary>
        /// Used only by _CollectChangingSettings to send settings-change reporting events. It is
        /// null when the constructor argument is omitted.
        /// </summary>
        private readonly HostNetworkInfo _loggerManager;
        /// <summary>
        /// Receives every firewall-level change made here: always-on, DnsLeakFix, kill switch, LAN
        /// blocker, automatic Wi-Fi security and VPN log collection.
        /// </summary>
        private readonly FirewallController _alwaysOnManager;
        /// <summary>
        /// Receives the trusted wired network list and its enabled flag from
        /// ApplyRawPlatformSettings.
        /// </summary>
        private readonly TrustedServerManager _networkLockDetector;

        // Callback delegate to UI
        private readonly CallbackHolder<ISvcToUiCallbacks> _callbackRegistry;
        /// <summary>
        /// Null when no registry was passed or no UI callbacks are registered, so callers go
        /// through ?. and skip the UI notice in that case.
        /// </summary>
        private ISvcToUiCallbacks _callbacks => _callbackRegistry?.Callbacks;

        /// <summary>
        /// Notified from SaveProfile's finally block only when a save is requested with useCallback
        /// set.
        /// </summary>
        private IUserProfileCallback _userProfileCallback;
        /// <summary>
        /// Null until LoadProfile or SetUserProfile sets it. ApplyProfileUpdate and
        /// HandleTenantChange replace the object rather than edit it, so a reference held across
        /// those calls goes stale.
        /// </summary>
        private UserProfile _currentUserProfile;
        /// <summary>
        /// SaveProfile ORs syncedWithSdpc into this flag, so it never clears itself. Only
        /// SetIsDirty(false) resets it.
        /// </summary>
        private bool _isSettingsChanged;

        /// <summary>
        /// Raised when protocol changes
        /// </summary>
        private event EventHandler ProtocolChanged;
        
        /// <summary>
        /// Raised when DNS leak fix changes
        /// </summary>
        private event EventHandler DnsLeakChanged;
        
        /// <summary>
        /// Raised when settings are saved
        /// </summary>
        private event EventHandler SettingsChanged;

        /// <summary>
        /// Wires the dependencies and subscribes to token refreshes, so every refreshed session is
        /// written into the profile and saved. userAccountManager must be non-null here. The
        /// optional components stay null when omitted, and the methods that use them dereference
        /// them without a check.
        /// </summary>
        public UserProfileService(
            IVpnClient userAccountManager,
            UserConfigManager userConfigManager,
            IWifiScannerSvc wifiScannerSvc,
            FirewallController alwaysOnManager = null,
            TrustedServerManager networkLockDetector = null,
            HostNetworkInfo loggerManager = null,
            CallbackHolder<ISvcToUiCallbacks> callbackRegistry = null)
        {
            _userAccountManager = userAccountManager;
            _userConfigManager = userConfigManager;
            _wifiScannerSvc = wifiScannerSvc;
            _loggerManager = loggerManager;
            _alwaysOnManager = alwaysOnManager;
            _networkLockDetector = networkLockDetector;
            
            // Subscribe to token refresh events
            _userAccountManager.OnTokensRefreshed += _onTokensRefreshed;
            _callbackRegistry = callbackRegistry;
        }

        /// <summary>
        /// Leaves every dependency null. SetUserProfileDir and SetUserSid dereference
        /// _userAccountManager, and SaveProfile returns early while storage is unset.
        /// </summary>
        public UserProfileService()
        {
        }

        #region Accessors

        /// <summary>
        /// The IUserProfileCallback that receives the profile after a save that asks for a callback.
        /// </summary>
        internal IUserProfileCallback GetUserProfileCallback() => _userProfileCallback;

        internal void SetUserProfileCallback(IUserProfileCallback userProfileCallback) => _userProfileCallback = userProfileCallback;

        public UserProfile GetUserProfile() => _currentUserProfile;

        public void SetUserProfile(UserProfile userProfile) => _currentUserProfile = userProfile;

        public bool GetIsDirty() => _isSettingsChanged;

        /// <summary>
        /// Overwrites the flag directly. This is the only path that can set it back to false after
        /// SaveProfile has raised it.
        /// </summary>
        public void SetIsDirty(bool isDirty) => _isSettingsChanged = isDirty;

        public string GetUserProfileDir() => m_UserProfileDir;

        /// <summary>
        /// Writes the same folder to the VPN client so both sides resolve profile paths from one
        /// value.
        /// </summary>
        public void SetUserProfileDir(string userProfileDir)
        {
            m_UserProfileDir = userProfileDir;
            _userAccountManager.UserProfileDir = userProfileDir;
        }

        /// <summary>
        /// The three events are private, so these pairs are the only subscription points.
        /// ProtocolChanged is raised synchronously, inside OPERATION_LOCK when ApplyProfileUpdate
        /// raises it, so handlers must not block on another thread that takes that lock.
        /// </summary>
        public void AddProtocolChangedHandler(EventHandler handler) => ProtocolChanged += handler;

        public void RemoveProtocolChangedHandler(EventHandler handler) => ProtocolChanged -= handler;

        /// <summary>
        /// DnsLeakChanged is raised only after the firewall was asked to change its DnsLeakFix
        /// state, from either ApplyProfileUpdate or the platform-settings merge.
        /// </summary>
        public void AddDnsLeakFixChangedHandler(EventHandler handler) => DnsLeakChanged += handler;

        public void RemoveDnsLeakFixChangedHandler(EventHandler handler) => DnsLeakChanged -= handler;

        /// <summary>
        /// SettingsChanged fires after each encrypted write that did not throw. It fires before the
        /// user config and registry are updated, and while the save lock is held.
        /// </summary>
        public void AddSettingsSavedHandler(EventHandler handler) => SettingsChanged += handler;

        public void RemoveSettingsSavedHandler(EventHandler handler) => SettingsChanged -= handler;

        #endregion

        #region Lifecycle Methods

        /// <summary>
        /// Loads user settings from storage, performing migration if needed.
        /// </summary>
        internal bool LoadProfile(IStorageProvider storageProvider)
        {
            // The explicit cast throws InvalidCastException if the provider returns a storage of
            // another type. The rest of the class relies on FileStorage members such as
            // OutputFilePath and the encrypted load and save.
            _userProfileStorage = (FileStorage<UserProfile>)storageProvider.OpenFileStorage<UserProfile>();
            // The SID doubles as the settings directory for the user config file.
            _settingsDir = storageProvider.GetSid();

            LOGGER.Info($"Loading user profile from: {_userProfileStorage.OutputFilePath}");

            try
            {
                // A migration failure is only logged. The file stays in its previous format, and
                // LoadSettings below still tries the encrypted read, which then throws on its own
                // if it cannot decode the file.
                if (ProfileMigrator.PerformMigration(_userProfileStorage))
                {
                    LOGGER.Info("UserProfile migration to encrypted format completed");
                }
            }
            catch (Exception ex)
            {
                LOGGER.Warn(ex, "Migration to encrypted format failed, continuing with existing format");
            }

            // Case: the settings file doesn't exist
            if (!File.Exists(_userProfileStorage.OutputFilePath))
            {
                // Returning false leaves the current profile as it was, possibly null. Storage is
                // already open at this point, so a later SaveProfile would write whatever profile
                // is set by then.
                if (GetUserProfileDir() == null)
                {
                    LOGGER.Info("User profile is missing, cannot create new at this moment");
                    return false;
                }

                // The legacy file is expected directly in the user profile folder, under the name
                // DorlaTorProcess reports.
                string oldUserProfileFile = Path.Combine(GetUserProfileDir(), DorlaTorProcess.GetSettingsXmlFileName());
                LOGGER.Info($"Missing user profile, trying to import settings from {oldUserProfileFile}...");

                lock (SETTINGS_LOCK)
                {
                    // When there is neither an encrypted file nor a legacy file, control falls
                    // through to LoadSettings. That read of the absent file is what decides the
                    // outcome. The import below also needs LastLocations to be non-null for the
                    // network hint.
                    if (File.Exists(oldUserProfileFile))
                    {
                        // Import old settings
                        SetUserProfile(ImportLegacyProfile(storageProvider.GetSid(), oldUserProfileFile));

                        // Remember the network to attempt first after the import
                        storageProvider.Save(new VpnSvcState
                        {
                            LatestAttemptedNetworkId = GetUserProfile().LastLocations.FirstOrDefault() ?? GetUserProfile().LastUsedNetworkId
                        });

                        // Writes the imported profile through the opened storage, stamped with the
                        // current time. useCallback stays false, so the profile callback is not
                        // told about the import.
                        SaveProfile();

                        // Migrate old settings directory
                        try
                        {
                            // The tenant folder is moved only when the imported profile names a
                            // tenant. Without one, only the legacy file is deleted.
                            if (!string.IsNullOrEmpty(GetUserProfile().TenantId))
                            {
                                var oldSettingsDir = Path.Combine(GetUserProfileDir(), GetUserProfile().TenantId);
                                var newSettingsDir = Path.Combine(DorlaTorProcess.GetSettingsDirectory(storageProvider.GetSid()), GetUserProfile().TenantId);
                                Directory.CreateDirectory(newSettingsDir);

                                if (Directory.Exists(oldSettingsDir))
                                {
                                    // Only top-level files are copied, overwriting same-named
                                    // files in the new folder. Subfolders are not copied, yet the
                                    // recursive delete below removes them together with the old
                                    // folder.
                                    foreach (string file in Directory.GetFiles(oldSettingsDir))
                                    {
                                        LOGGER.Debug($"... copying {file} to {newSettingsDir}");
                                        File.Copy(file, Path.Combine(newSettingsDir, Path.GetFileName(file)), overwrite: true);
                                    }
                                }

                                Directory.Delete(oldSettingsDir, recursive: true);
                            }

                            // The legacy file is deleted only if every step above succeeded. If it
                            // survives, the next load still sees the encrypted file and skips the
                            // import.
                            File.Delete(oldUserProfileFile);
                        }
                        catch (Exception ex)
                        {
                            LOGGER.Error(ex, "Error importing previous settings");
                        }
                        // Returns true even when the folder move threw, because the profile itself
                        // was already imported and saved.
                        return true;
                    }
                }
            }

            // Load from storage
            SetUserProfile(LoadSettings());
            // LoadSettings rethrows read errors, so a damaged file makes LoadProfile throw instead
            // of returning false.
            return true;
        }

        /// <summary>
        /// Called when the user signs in and the tenant identifier is known.
        /// Detects tenant switch and resets tenant-specific settings.
        /// </summary>
        /// <param name="newTenantId">The tenant ID from the authenticated session</param>
        internal void HandleTenantChange(string newTenantId)
        {
            // Without a loaded profile or a known tenant there is nothing to compare, so the call
            // does nothing.
            if (GetUserProfile() == null || string.IsNullOrEmpty(newTenantId))
            {
                return;
            }

            string oldTenantId = GetUserProfile().TenantId;

            // Detect tenant switch
            if (!string.IsNullOrEmpty(oldTenantId) && oldTenantId != newTenantId)
            {
                // Only a change between two non-empty ids resets the profile. An empty stored id
                // leaves the profile, including its empty TenantId, untouched.
                LOGGER.Warn($"TENANT SWITCH DETECTED: {oldTenantId} -> {newTenantId}. Resetting tenant-specific settings.");

                // Preserve preferences that should survive a tenant switch, reset the rest
                var preservedProfile = new UserProfile
                {
                    // Preserve
                    ProtocolType = GetUserProfile().ProtocolType,
                    StartMinimized = GetUserProfile().StartMinimized,
                    AutoStart = GetUserProfile().AutoStart,
                    ConnectOnLaunch = GetUserProfile().ConnectOnLaunch,
                    NotifyVPNStateChange = GetUserProfile().NotifyVPNStateChange,
                    AutomaticUpdates = GetUserProfile().AutomaticUpdates,
                    ShowIASecurityNotifications = GetUserProfile().ShowIASecurityNotifications,
                    
                    // Preserve session info (will be updated after login)
                    SessionId = GetUserProfile().SessionId,
                    UserName = GetUserProfile().UserName,
                    
                    // Update tenant ID
                    TenantId = newTenantId
                };
                // Every field not copied above takes the new UserProfile's defaults. The
                // replacement lives only in memory until the next SaveProfile writes it.
                SetUserProfile(preservedProfile);
                
                LOGGER.Info("Tenant-specific settings (UserProfile) have been reset. User preferences and session info preserved.");
            }
        }

        #endregion

        #region Settings Methods

        /// <summary>
        /// Loads the UserProfile from encrypted storage.
        /// </summary>
        private UserProfile LoadSettings()
        {
            // Called only from LoadProfile after the storage has been opened.
            try
            {
                // A read or decrypt failure is logged and thrown on, so no empty profile stands in
                // for the file on disk and a later save cannot overwrite it.
                return _userProfileStorage.LoadEncryptedUserProfile();
            }
            catch (Exception ex)
            {
                LOGGER.Warn(ex, "Error deserializing settings");
                throw;
            }
        }

        /// <summary>
        /// Import old UserProfile settings from a UserProfile.xml file and save to the new location.
        /// This method uses the universal legacy UserProfile loader for backward compatibility.
        /// </summary>
        public UserProfile ImportLegacyProfile(string userSid, string oldUserProfileFile)
        {
            // A null result from the legacy loader becomes a fresh profile. Either way the result
            // is written encrypted to the SID's storage before it is returned.
            try
            {
                var userProfile = LegacyUserProfileLoader.Load(oldUserProfileFile) ?? new UserProfile();

                // Save to new location
                var storage = FileStorage<UserProfile>.ForSid(userSid);
                storage.SaveEncryptedUserProfile(userProfile, false);

                return userProfile;
            }
            catch (Exception ex)
            {
                LOGGER.Error(ex, "Error importing old settings");
                // On any failure a fresh, unsaved profile is returned. LoadProfile then saves that
                // profile and carries on with the folder move and the legacy file deletion.
                return new UserProfile();
            }
        }

        /// <summary>
        /// Set user language in UserConfig file
        /// </summary>
        public void SetUserConfigLanguage(string settingsDir, string lang)
        {
            // Uses its own UserConfigManager on the given folder rather than the shared one.
            // Taking OPERATION_LOCK keeps this load-modify-save from interleaving with the config
            // rewrite that SaveProfile does under the same lock.
            lock (OPERATION_LOCK)
            {
                var userConfigManager = new UserConfigManager();
                ((ConfigManagerBase)userConfigManager).LoadConfig(settingsDir);
                userConfigManager.UserConfig.SelectedLanguage = lang;
                ((ConfigManagerBase)userConfigManager).SaveConfig(settingsDir, userConfigManager.UserConfig);
            }
        }

        /// <summary>
        /// Reloads the stored config only to carry its selected language over. It then builds a
        /// whole new config from the device id and the current profile, so any other stored config
        /// field is replaced. It runs only from SaveProfile, inside the lock.
        /// </summary>
        private void _updateUserSettings()
        {
            ((ConfigManagerBase)_userConfigManager).LoadConfig(_settingsDir);
            var userConfig = _userConfigManager.UserConfig;
            // A missing config or missing language becomes an empty string before it is passed to
            // createUserConfig.
            var selectedLanguage = userConfig?.SelectedLanguage ?? string.Empty;
            userConfig = UserConfigManager.createUserConfig(_userAccountManager.DeviceId, GetUserProfile(), selectedLanguage);
            ((ConfigManagerBase)_userConfigManager).SaveConfig(_settingsDir, userConfig);
        }

        /// <summary>
        /// Save the settings
        /// </summary>
        /// <param name="useCallback"></param>
        /// <param name="syncedWithSdpc">If we collected the settings from the SDP, if it's false - that means that the local settings are different then what we have in the SDP</param>
        public void SaveProfile(bool useCallback = false, bool syncedWithSdpc = false)
        {
            // A null storage means LoadProfile has not run yet. The return comes before the try
            // block, so the finally block never runs and no callback is made, even with
            // useCallback set.
            lock (OPERATION_LOCK)
            {
                LOGGER.Debug($"SaveSettings({syncedWithSdpc}, {GetUserProfile()}) => {_userProfileStorage}");

                if (_userProfileStorage == null)
                {
                    LOGGER.Warn("[PreLogin] Skipping SaveSettings - _userProfileStorage not initialized (Session0 flow). Data preserved in-memory for later restoration.");
                    return;
                }

                try
                {
                    // This stamp is what ApplyProfileUpdate compares against. Any local save makes
                    // the profile newer than synced copies stamped earlier.
                    GetUserProfile().LastSyncedDateTimeUtc = DateTime.UtcNow;

                    // Sticky OR. For example, dirty false with synced true gives true, and dirty
                    // true with synced false stays true.
                    SetIsDirty(GetIsDirty() | syncedWithSdpc);

                    _userProfileStorage.SaveEncryptedUserProfile(GetUserProfile(), false);

                    SettingsChanged?.Invoke(this, EventArgs.Empty);

                    // The user config and then the registry value are written after the event. If
                    // any step throws, the steps after it are skipped and the exception is only
                    // logged.
                    _updateUserSettings();

                    // Write to registry using product-specific path
                    RegistryManager.SetValue("SOFTWARE\\" + DorlaTorProcess.ProductName, Constants.AutomaticUpdatesRegVal, GetUserProfile().AutomaticUpdates);
                }
                catch (Exception ex)
                {
                    LOGGER.Warn(ex, "Failed to save profile settings.");
                }
                finally
                {
                    // Runs whether or not the save threw, so the callback may receive an in-memory
                    // profile that was not persisted.
                    if (useCallback)
                    {
                        GetUserProfileCallback()?.OnUserProfileChanged(new OnUserProfileChangedArgs()
                        {
                            userProfile = GetUserProfile(),
                            syncedWithSdpc = syncedWithSdpc
                        });
                    }
                }
            }
        }

        #endregion

        #region User Profile Callback

        /// <summary>
        /// Merge the SDP user-profile into the local profile and apply the changed values to the service.
        /// </summary>
        public void ApplyProfileUpdate(UserProfile sdpSettings)
        {
            // These values are captured before the merge because SetUserProfile below replaces the
            // profile object. The code after the lock compares these snapshots with the incoming
            // values to decide which components to update.
            var trustedWifi = GetUserProfile().TrustedWifi;
            var autoWifiSecurity = GetUserProfile().AutoWifiSecurity;
            var extensiveLogsCollection = GetUserProfile().ExtensiveLogsCollection;
            var showIASecurityNotifications = GetUserProfile().ShowIASecurityNotifications;
            var killSwitch = GetUserProfile().KillSwitch;
            var allowLocalPrinterConnections = GetUserProfile().AllowLocalPrinterConnections;
            var blockLanWhenConnectedToVpn = GetUserProfile().BlockLanWhenConnectedToVpn;

            lock (OPERATION_LOCK)
            {
                LOGGER.Debug($"{GetUserProfile().LastSyncedDateTimeUtc} ?=? {sdpSettings.LastSyncedDateTimeUtc}");
                // Takes the incoming profile only when it is at least as new as the local one. For
                // example, local 10:00 and incoming 09:59 keeps the local profile, while local
                // 09:59 and incoming 10:00 replaces it.
                if (GetUserProfile().LastSyncedDateTimeUtc <= sdpSettings.LastSyncedDateTimeUtc)
                {
                    // Reports differences before the replacement, since the comparison needs the
                    // old profile. It requires _loggerManager to be non-null.
                    _CollectChangingSettings(sdpSettings);

                    LOGGER.Debug($"{GetUserProfile().ProtocolType} ?!= {sdpSettings.ProtocolType}");
                    var isProtocolChanged = sdpSettings.ProtocolType != GetUserProfile().ProtocolType;
                    var prevProto = GetUserProfile().ProtocolType;
                    // The incoming object itself becomes the current profile. Nothing from the old
                    // profile is carried over, apart from the snapshots captured above.
                    SetUserProfile(sdpSettings);

                    if (isProtocolChanged)
                    {
                        LOGGER.Info($"Protocol changed: {prevProto} -> {GetUserProfile().ProtocolType}");
                        // Raised while OPERATION_LOCK is held, after the new profile is in place,
                        // so handlers already see the new protocol.
                        ProtocolChanged?.Invoke(this, EventArgs.Empty);
                    }

                    // Re-enters the lock, stamps the current time over the incoming timestamp, and
                    // notifies the callback. syncedWithSdpc is false, so the dirty flag is left as
                    // it was.
                    SaveProfile(useCallback: true);
                }
            }

            // Everything from here on runs after the lock, whether or not the merge happened. The
            // SSID list and always-on state are pushed from whichever profile is now current.
            SetTrustedSsids(GetUserProfile().TrustedWifiNetworks?.ToArray());
            _alwaysOnManager.EnableAlwaysOn((bool)GetUserProfile().AlwaysOnEnabled);

            // Compares the firewall's live state, read by blocking on the task, with the incoming
            // value. It then applies the profile's DnsLeakFix value and raises the event.
            if (_alwaysOnManager.IsDnsLeakFixEnabled().GetAwaiter().GetResult() != (bool)sdpSettings.DnsLeakFix)
            {
                _alwaysOnManager.EnableDnsLeakFix((bool)GetUserProfile().DnsLeakFix);
                DnsLeakChanged?.Invoke(this, EventArgs.Empty);
            }

            // These checks use the snapshots and sdpSettings, not the merged profile. So they also
            // run when the timestamp check kept the local profile.
            if ((bool)trustedWifi != (bool)sdpSettings.TrustedWifi)
            {
                _setTrustedWifiNetworksService((bool)sdpSettings.TrustedWifi);
            }

            if ((bool)autoWifiSecurity != (bool)sdpSettings.AutoWifiSecurity)
            {
                _enableAutoWifiSecurity((bool)sdpSettings.AutoWifiSecurity);
            }

            if ((bool)extensiveLogsCollection != (bool)sdpSettings.ExtensiveLogsCollection)
            {
                _setExtensiveLogsCollectionService((bool)sdpSettings.ExtensiveLogsCollection);
            }

            if ((bool)showIASecurityNotifications != (bool)sdpSettings.ShowIASecurityNotifications)
            {
                // A missing incoming value turns security notifications on.
                ServiceSettings.Instance.EnableSecurityNotifications = sdpSettings.ShowIASecurityNotifications?.Value ?? true;
                LOGGER.Info($"User changed security notifications via UI: {sdpSettings.ShowIASecurityNotifications?.Value}");
            }

            // Kill switch and LAN blocker settings
            var vpnKillSwitch = _alwaysOnManager.GetKillSwitchSettings();
            if (vpnKillSwitch != null)
            {
                // If both the kill switch and the printer flag differ, SetKillSwitch runs twice.
                // The second call then changes only the printer flag, because the first call has
                // already set the kill switch state.
                if ((bool)killSwitch != (bool)sdpSettings.KillSwitch)
                {
                    SetKillSwitch((bool)sdpSettings.KillSwitch);
                }

                if ((bool)allowLocalPrinterConnections != (bool)sdpSettings.AllowLocalPrinterConnections)
                {
                    SetKillSwitch((bool)sdpSettings.KillSwitch, (bool)sdpSettings.AllowLocalPrinterConnections);
                }
            }

            // The LAN blocker is updated only when the incoming flag differs from the snapshot.
            var vpnLanBlocker = _alwaysOnManager.GetLanBlockerSettings();
            if (vpnLanBlocker != null && (bool)blockLanWhenConnectedToVpn != (bool)sdpSettings.BlockLanWhenConnectedToVpn)
            {
                SetLanBlocker((bool)sdpSettings.BlockLanWhenConnectedToVpn);
            }
        }

        /// <summary>
        /// Sends one background reporting event per setting whose value differs between the current
        /// profile and the incoming one. It runs before the profile is replaced and changes nothing
        /// itself.
        /// </summary>
        private void _CollectChangingSettings(UserProfile sdpSettings)
        {
            // Detect settings change
            if (GetUserProfile().StartMinimized != sdpSettings.StartMinimized)
            {
                // StartMinimized is compared as a plain bool. The other settings are cast to bool
                // before comparing.
                _loggerManager.SendLogEventInBackground(ReportingEvent.BuildSettingsEvent("General Settings",
                    sdpSettings.StartMinimized ? "settings|general|enable_start_minimized" : "settings|general|disable_start_minimized"));
            }

            if ((bool)GetUserProfile().AlwaysOnEnabled != (bool)sdpSettings.AlwaysOnEnabled)
            {
                _loggerManager.SendLogEventInBackground(ReportingEvent.BuildSettingsEvent("Network Settings",
                    (bool)sdpSettings.AlwaysOnEnabled ? "settings|network|enable_always_on" : "settings|network|disable_always_on"));
            }

            if ((bool)GetUserProfile().AutoStart != (bool)sdpSettings.AutoStart)
            {
                _loggerManager.SendLogEventInBackground(ReportingEvent.BuildSettingsEvent("General Settings",
                    (bool)sdpSettings.AutoStart ? "settings|general|enable_auto_launch" : "settings|general|disable_auto_launch"));
            }

            if ((bool)GetUserProfile().ConnectOnLaunch != (bool)sdpSettings.ConnectOnLaunch)
            {
                _loggerManager.SendLogEventInBackground(ReportingEvent.BuildSettingsEvent("General Settings",
                    (bool)sdpSettings.ConnectOnLaunch ? "settings|general|enable_connect_on_launch" : "settings|general|disable_connect_on_launch"));
            }

            if ((bool)GetUserProfile().NotifyVPNStateChange != (bool)sdpSettings.NotifyVPNStateChange)
            {
                _loggerManager.SendLogEventInBackground(ReportingEvent.BuildSettingsEvent("General Settings",
                    (bool)sdpSettings.NotifyVPNStateChange ? "settings|general|enable_notifications" : "settings|general|disable_notifications"));
            }

            if ((bool)GetUserProfile().AutomaticUpdates != (bool)sdpSettings.AutomaticUpdates)
            {
                _loggerManager.SendLogEventInBackground(ReportingEvent.BuildSettingsEvent("General Settings",
                    (bool)sdpSettings.AutomaticUpdates ? "settings|general|enable_automatic_updates" : "settings|general|disable_automatic_updates"));
            }

            if ((bool)GetUserProfile().AutoWifiSecurity != (bool)sdpSettings.AutoWifiSecurity)
            {
                _loggerManager.SendLogEventInBackground(ReportingEvent.BuildSettingsEvent("Network Settings",
                    (bool)sdpSettings.AutoWifiSecurity ? "settings|network|enable_wifi_security" : "settings|network|disable_wifi_security"));
            }

            if ((bool)GetUserProfile().TrustedWifi != (bool)sdpSettings.TrustedWifi)
            {
                _loggerManager.SendLogEventInBackground(ReportingEvent.BuildSettingsEvent("Network Settings",
                    (bool)sdpSettings.TrustedWifi ? "settings|network|enable_trusted_networks" : "settings|network|disable_trusted_networks"));
            }
        }

        #endregion

        #region Platform Settings

        /// <summary>
        /// Applies the merged Windows platform settings to the profile and the service,
        /// then saves the profile and notifies the profile callback.
        /// </summary>
        public void ApplyAppSettings(AppSettings appSettings)
        {
            // Works only on the merged Windows settings. The merge below updates the profile
            // object in place, so the save afterwards writes the result.
            var rawAppSettings = appSettings.GetMergedWinPlatformSettings();
            ApplyRawPlatformSettings(rawAppSettings);

            // The lambda overload serializes the profile only when trace logging is on, and
            // sensitive data is stripped before the text is logged.
            LOGGER.Trace(() => $"Platform settings changed : {LogDataSecurity.RemoveSensitiveData(Newtonsoft.Json.JsonConvert.SerializeObject(GetUserProfile()))}");

            // syncedWithSdpc true marks the profile dirty, and the callback receives the merged
            // profile.
            SaveProfile(useCallback: true, syncedWithSdpc: true);
        }

        /// <summary>
        /// Merges each platform setting into the profile and pushes the enforced values to the service.
        /// </summary>
        private void ApplyRawPlatformSettings(PlatformSettings rawAppSettings)
        {
            // The protocol text is lowercased before matching, so "OpenVPN" and "OPENVPN" both
            // select OpenVPN. A null or unknown value selects WireGuard. The lambda only sets a
            // flag, so the event can be raised once after the merge.
            var defaultProtocolChanged = false;
            
            // The default protocol sent by the server is always enforced
            GetUserProfile().DefaultProtocol = PlatformSettingMerger.EnforceValue(GetUserProfile().DefaultProtocol, new PlatformSetting<ProtocolType>
                {
                    EnforceClientValue = true,
                    Value = _parseProtocolType(rawAppSettings.DefaultProtocol.Value)
                }, val =>
                {
                    defaultProtocolChanged = true;  // Set flag when DefaultProtocol changes, don't call ProtocolChanged yet
                });
            
            // Notify subscribers if DefaultProtocol changed while the selected protocol is automatic
            if (defaultProtocolChanged && GetUserProfile().ProtocolType == ProtocolType.Auto)
            {
                // A changed default matters only while the user's protocol is Auto. For example, a
                // default moving from WireGuard to OpenVPN with ProtocolType Auto raises
                // ProtocolChanged, and with OpenVPN selected it does not.
                ProtocolChanged?.Invoke(this, EventArgs.Empty);
            }
            
            // EnsureEnforced is called on ForcedUpdate, TrustedWiredNetworks, TrustedWebServers
            // and HiddenResetAgentButton before they are merged. A null setting skips the call. An
            // empty callback stores the value in the profile without telling any component.
            rawAppSettings.ForcedUpdate?.EnsureEnforced();
            GetUserProfile().ForcedUpdate = PlatformSettingMerger.EnforceValue(GetUserProfile().ForcedUpdate, rawAppSettings.ForcedUpdate, newVal => { });

            // A changed always-on value also turns autorun on or off to match.
            GetUserProfile().AlwaysOnEnabled = PlatformSettingMerger.EnforceValue(GetUserProfile().AlwaysOnEnabled, rawAppSettings.AlwaysOn, newVal =>
                {
                    _alwaysOnManager.EnableAlwaysOn(newVal.Value);
                    Autorun.Instance.Enable(newVal.Value, AutorunReason.AlwaysOnChanged);
                });
                
            GetUserProfile().DisableSignOut = PlatformSettingMerger.EnforceValue(GetUserProfile().DisableSignOut, rawAppSettings.DisableSignOut, newVal => { });
            GetUserProfile().BlockUninstall = PlatformSettingMerger.EnforceValue(GetUserProfile().BlockUninstall, rawAppSettings.BlockUninstall, newVal => { });
            GetUserProfile().AutoWifiSecurity = PlatformSettingMerger.EnforceValue(GetUserProfile().AutoWifiSecurity, rawAppSettings.AutomaticWiFiSecurity, newVal =>
                {
                    // Skipped when the service already reports the requested Wi-Fi security state,
                    // so the firewall is not asked again.
                    if (IsAutoWifiSecurityEnabled() == newVal.Value) { return; }
                    _enableAutoWifiSecurity(newVal.Value);
                });

            GetUserProfile().ShowIASecurityNotifications = PlatformSettingMerger.EnforceValue(GetUserProfile().ShowIASecurityNotifications, rawAppSettings.ShowIASecurityNotifications, newVal =>
                {
                    if (ServiceSettings.Instance.EnableSecurityNotifications == newVal.Value)
                        return;

                    ServiceSettings.Instance.EnableSecurityNotifications = newVal.Value;
                });

            // The kill switch and LAN blocker callbacks go through the setters below, which write
            // only values that differ from the firewall's current state.
            GetUserProfile().KillSwitch = PlatformSettingMerger.EnforceValue(GetUserProfile().KillSwitch, rawAppSettings.KillSwitch, newVal =>
            {
                SetKillSwitch(newVal.Value);
            });

            GetUserProfile().BlockLanWhenConnectedToVpn = PlatformSettingMerger.EnforceValue(GetUserProfile().BlockLanWhenConnectedToVpn, rawAppSettings.BlockLanWhenConnectedToVpn, newVal =>
            {
                SetLanBlocker(newVal.Value);
            });

            // The profile's DnsLeakFix takes its value from the platform's DnsLeakStub setting.
            // The event is raised only when the firewall's live state actually changes.
            GetUserProfile().DnsLeakFix = PlatformSettingMerger.EnforceValue(GetUserProfile().DnsLeakFix, rawAppSettings.DnsLeakStub, newVal =>
                {
                    bool isDnsleakFixEnabled = _alwaysOnManager.IsDnsLeakFixEnabled().GetAwaiter().GetResult();
                    if (newVal.Value != isDnsleakFixEnabled)
                    {
                        _alwaysOnManager.EnableDnsLeakFix(newVal.Value);
                        DnsLeakChanged?.Invoke(this, EventArgs.Empty);
                    }
                });

            // The merged setting carries only the TrustedSSIDs enforce flag. The callback records
            // that flag on the profile, creating the setting if it is missing, and the return
            // value of EnforceValue is assigned after the callback has run.
            GetUserProfile().TrustedWiFiNetworksLocked = PlatformSettingMerger.EnforceValue(GetUserProfile().TrustedWiFiNetworksLocked, new PlatformSetting<bool>
            {
                EnforceClientValue = rawAppSettings.TrustedSSIDs.EnforceClientValue
            }, newVal =>
            {
                if (GetUserProfile().TrustedWiFiNetworksLocked == null)
                {
                    GetUserProfile().TrustedWiFiNetworksLocked = new UserProfileSetting<bool>();
                }
                GetUserProfile().TrustedWiFiNetworksLocked.Enforced = newVal.EnforceClientValue;
            });
            
            // Sync trusted SSIDs and trusted wifi enabled + signal enforcement level to the service
            var trustedSsidsSetting = new UserProfileSetting<string[]>
            {
                Value = GetUserProfile().TrustedWifi ? GetUserProfile().TrustedWifiNetworks.ToArray() : new string[0]
            };
            // The enforced list is cleared before the merge, and the callback sets it again only
            // when the server enforces the list.
            SetEnforcedTrustedSsids(null);
            // The local value is the trusted list when trusted Wi-Fi is on and an empty array
            // otherwise, so TrustedWifiNetworks must be non-null while it is on. The return value
            // is discarded, and the profile changes only inside the callback.
            PlatformSettingMerger.EnforceValue(trustedSsidsSetting, rawAppSettings.TrustedSSIDs, newVal =>
            {
                if (newVal.EnforceClientValue)
                {
                    if (GetUserProfile().TrustedWifi == null)
                    {
                        GetUserProfile().TrustedWifi = new UserProfileSetting<bool>
                        {
                            Enforced = true,
                            Value = newVal.Value.Length > 0
                        };
                    }
                    else
                    {
                        // When enforced, trusted Wi-Fi is on exactly when the list is non-empty.
                        // For example, ["a","b"] gives true and an empty array gives false.
                        GetUserProfile().TrustedWifi.Value = newVal.Value.Length > 0;
                    }
                    GetUserProfile().TrustedWifiNetworks = newVal.Value.ToList();
                }

                SetEnforcedTrustedSsids(newVal.EnforceClientValue ? newVal.Value : null);
                _setTrustedWifiNetworksService(newVal.Value != null && newVal.Value.Length > 0);
            });

            rawAppSettings.TrustedWiredNetworks?.EnsureEnforced();
            // The result is discarded. The profile takes the list only when it is enforced, but
            // the detector and ServiceSettings get the value whenever the callback runs.
            PlatformSettingMerger.EnforceValue((UserProfileSetting<TrustedWiredNetworkSetting[]>)GetUserProfile().TrustedWiredNetworks?.ToArray(), rawAppSettings.TrustedWiredNetworks, newVal =>
            {
                if (newVal.EnforceClientValue)
                {
                    GetUserProfile().TrustedWiredNetworks = newVal.Value?.ToList();
                }
                
                // The assignment expression stores the list in ServiceSettings and passes the same
                // array to the detector.
                _networkLockDetector.SetTrustedWiredNetworks(ServiceSettings.Instance.TrustedWiredNetworks = newVal.Value);
            });
            
            rawAppSettings.TrustedWebServers?.EnsureEnforced();
            // Trusted web servers reach the profile and ServiceSettings only when the server
            // enforces them.
            PlatformSettingMerger.EnforceValue((UserProfileSetting<TrustedWebServer[]>)GetUserProfile().TrustedWebServers?.ToArray(), rawAppSettings.TrustedWebServers, newVal =>
            {
                if (newVal.EnforceClientValue)
                {
                    GetUserProfile().TrustedWebServers = newVal.Value?.ToList();
                    ServiceSettings.Instance.TrustedWebServers = newVal.Value;
                }
            });

            // The enabled flag goes to ServiceSettings and to the detector in one expression.
            GetUserProfile().TrustedWiredNetworksEnabled = PlatformSettingMerger.EnforceValue(GetUserProfile().TrustedWiredNetworksEnabled, rawAppSettings.TrustedWiredNetworksEnabled, newVal =>
            {
                _networkLockDetector.EnableTrustedWiredNetworks(ServiceSettings.Instance.TrustedWiredNetworksEnabled = newVal.Value);
            });

            // Copied as a raw value without the merger. A missing setting keeps the previous
            // profile value.
            if (rawAppSettings.SignOutOnIdle != null)
            {
                GetUserProfile().SignOutOnIdle = rawAppSettings.SignOutOnIdle.Value;
            }

            rawAppSettings.HiddenResetAgentButton?.EnsureEnforced();
            GetUserProfile().HiddenResetAgentButton = PlatformSettingMerger.EnforceValue(GetUserProfile().HiddenResetAgentButton, rawAppSettings.HiddenResetAgentButton, newVal => { });
            
            // Automatic updates, connect notifications and connect-on-launch only update the
            // profile. Automatic updates then reach the registry when the profile is saved.
            GetUserProfile().AutomaticUpdates = PlatformSettingMerger.EnforceValue(GetUserProfile().AutomaticUpdates, rawAppSettings.AutomaticUpdates, newVal => { });
            GetUserProfile().NotifyVPNStateChange = PlatformSettingMerger.EnforceValue(GetUserProfile().NotifyVPNStateChange, rawAppSettings.NotifyConnectDisconnect, newVal => { });
            GetUserProfile().ConnectOnLaunch = PlatformSettingMerger.EnforceValue(GetUserProfile().ConnectOnLaunch, rawAppSettings.ConnectOnLaunch, newVal => { });
        }

        /// <summary>
        /// Updates the kill switch settings, and optionally the local printer permission, when they differ.
        /// </summary>
        public void SetKillSwitch(bool enabled, bool? allowLocalPrinterConnections = null)
        {
            // Blocks on the firewall's current settings, and does nothing if none exist. Missing
            // flags count as false. For example, an unset kill switch flag with enabled false
            // counts as equal, and nothing is written.
            var killSwitchSettings = _alwaysOnManager.GetKillSwitchSettings().GetAwaiter().GetResult();
            if (killSwitchSettings == null)
            {
                return;
            }

            bool changed = false;
            if (enabled != killSwitchSettings.IsKillSwitchEnabled.GetValueOrDefault(false))
            {
                killSwitchSettings.IsKillSwitchEnabled = enabled;
                changed = true;
            }

            // A null argument leaves the printer permission untouched. Only a given value that
            // differs from the current state is written.
            if (allowLocalPrinterConnections.HasValue &&
                allowLocalPrinterConnections.Value != killSwitchSettings.IsLocalPrinterConnectionAllowed.GetValueOrDefault(false))
            {
                killSwitchSettings.IsLocalPrinterConnectionAllowed = allowLocalPrinterConnections;
                changed = true;
            }

            // Writes back only when something changed, so repeated calls with the same values
            // cause no firewall update.
            if (changed)
            {
                _alwaysOnManager.SetKillSwitchSettings(killSwitchSettings);
            }
        }

        /// <summary>
        /// Updates the LAN blocker settings when they differ.
        /// </summary>
        public void SetLanBlocker(bool enabled)
        {
            // Same pattern as SetKillSwitch: a blocking read, a null result means no change, a
            // missing flag counts as false, and the write happens only on a difference.
            var lanBlockerSettings = _alwaysOnManager.GetLanBlockerSettings().GetAwaiter().GetResult();
            if (lanBlockerSettings == null)
            {
                return;
            }

            bool changed = false;
            if (enabled != lanBlockerSettings.IsLanBlockerEnabled.GetValueOrDefault(false))
            {
                lanBlockerSettings.IsLanBlockerEnabled = enabled;
                changed = true;
            }

            if (changed)
            {
                _alwaysOnManager.SetLanBlockerSettings(lanBlockerSettings);
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Handle session token refresh - stores the protected session in the profile and saves it.
        /// </summary>
        private void _onTokensRefreshed(object sender, DorlaTor.Core.Sdp.Session oldSession, DorlaTor.Core.Sdp.Session newSession)
        {
            // Every exception is logged and swallowed, so the VPN client's refresh event is never
            // disturbed by a failed save.
            try
            {
                if (newSession != null)
                {
                    // The session text is protected before it is stored, so the profile never
                    // holds it in readable form.
                    string protectedSession = StringProtection.Protect(newSession.ToString());
                    if (GetUserProfile() != null)
                    {
                        LOGGER.Info("onTokensRefreshed: changing the user-profile session object. newSession: "
                            + LogDataSecurity.RemoveSensitiveData(newSession.ToString()) + ", oldSession: "
                            + (oldSession != null ? LogDataSecurity.RemoveSensitiveData(oldSession.ToString()) : null));
                        GetUserProfile().ProtectedSdpSession = protectedSession;
                        // Saves without a callback and without marking the profile dirty. Before
                        // LoadProfile has opened the storage, the save returns without writing.
                        SaveProfile(syncedWithSdpc: false, useCallback: false);
                    }
                    else
                    {
                        LOGGER.Warn("onTokensRefreshed: CurrentUserProfile is null. newSession: " +
                            LogDataSecurity.RemoveSensitiveData(newSession.ToString()) + ", oldSession: "
                            + (oldSession != null ? LogDataSecurity.RemoveSensitiveData(oldSession.ToString()) : null));
                    }
                }
                else
                {
                    LOGGER.Warn("onTokensRefreshed: newSession is null. Old session: " +
                        (oldSession != null ? LogDataSecurity.RemoveSensitiveData(oldSession.ToString()) : null));
                }
            }
            catch (Exception ex)
            {
                LOGGER.Error(ex, "Failed to process new session object");
            }
        }

        public void SetUserSid(string userSid)
        {
            _userAccountManager.UserSid = userSid;
        }

        /// <summary>
        /// Static and written to the ServiceSettings singleton, so the value is shared with every
        /// reader of that singleton, not kept per instance.
        /// </summary>
        internal static void SetTrustedSsids(string[] trustedSsids)
        {
            ServiceSettings.Instance.TrustedSsids = trustedSsids;
        }

        internal static void SetEnforcedTrustedSsids(string[] enforcedTrustedSsids)
        {
            ServiceSettings.Instance.EnforcedTrustedSsids = enforcedTrustedSsids;
        }

        internal static bool IsAutoWifiSecurityEnabled() => ServiceSettings.Instance.AutoWifiSecurityEnabled;

        private void _enableAutoWifiSecurity(bool enable)
        {
            _alwaysOnManager.EnableAutoWifiSecurity(enable);
        }

        private void _setExtensiveLogsCollectionService(bool enable)
        {
            _alwaysOnManager.EnableVpnLogCollection(enable);
        }

        /// <summary>
        /// Updates the service flag first, then tells the UI if a callback is registered.
        /// </summary>
        private void _setTrustedWifiNetworksService(bool enabled)
        {
            ServiceSettings.Instance.TrustedSsidsEnabled = enabled;
            _callbacks?.OnTrustedWifiNetworksEnabled(enabled);
        }

        /// <summary>
        /// Parse protocol type from string value
        /// </summary>
        private static ProtocolType _parseProtocolType(string val) => val?.ToLowerInvariant() switch
        {
            "wireguard" => ProtocolType.WireGuard,
            "openvpn" => ProtocolType.OpenVPN,
            _ => ProtocolType.WireGuard  // Default to WireGuard if invalid
        };

        #endregion
    }
}
