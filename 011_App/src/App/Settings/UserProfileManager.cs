/*
 * Keeps the current user's profile in memory and in step with its encrypted file, a user-config
 * JSON, a registry value and the service-side components. LoadProfile must run first: it binds the
 * per-SID file storage, imports a legacy settings XML when no profile file exists, and otherwise
 * loads the stored file. After that, changes arrive three ways: ApplyProfileFromService adopts an
 * incoming profile that is not older, ApplyPlatformSettings merges server platform settings field
 * by field, and token refreshes store the new protected session. Most paths write through
 * SaveSettings2 under _userProfileSync, and changed values are then pushed into AlwaysOnService,
 * ServiceSettings, the handlers and the UI.
 */
using NLog;
using Newtonsoft.Json;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Security;
using DorlaTor.Core.Settings;
using DorlaTor.Core.Storage;
using DorlaTor.Core.SwgAlwaysOn;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.EventReporter;
using System;
using System.IO;
using System.Linq;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Core;
using DorlaTor.Core.WebApiForSmb.AppSync;
using DorlaTor.Service;

namespace App.Settings
{
    public class UserProfileManager : SettingsManagerBase
    {
        private static readonly Logger _LOGGER = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Taken by saves, language changes, session writes, service profile applies and
        /// DisableExtensiveLogs. C# lock is reentrant on the same thread, so
        /// ApplyProfileFromService and DisableExtensiveLogs can call SaveSettings2 while already
        /// holding it.
        /// </summary>
        private readonly object _userProfileSync = new();
        /// <summary>
        /// Held only by LoadProfile around the legacy import. SaveSettings2, called inside it, also
        /// takes _userProfileSync, so the lock order on that path is this lock first, then
        /// _userProfileSync.
        /// </summary>
        private readonly object _saveLocker = new();
        /// <summary>
        /// Null until LoadProfile runs. While it is null, SaveSettings2 returns early and changes
        /// live only in memory.
        /// </summary>
        private FileStorage<UserProfile> _userProfileStorage;
        private readonly AlwaysOnService _alwaysOnService;
        /// <summary>
        /// Set from host.Sid in LoadProfile and passed to UserConfigManager as the folder argument
        /// in UpdateUserDataJson.
        /// </summary>
        private string _protocolConfigDir;
        private readonly TrustedNetworkHandler _trustedNetworkHandler;
        private readonly SettingsEventReporter _eventReporter;
        private readonly DeviceContext _deviceContext;
        private readonly UserConfigManager _userConfigManager;
        private readonly IWifiScannerSvc _wifiScanner;
        private readonly LanBlockerController _lanBlockerController;
        /// <summary>
        /// Starts empty rather than null. LoadProfile tests it only for null, so an empty value
        /// passes that test and goes on to Path.Combine.
        /// </summary>
        private string _userProfileDir = string.Empty;

        /// <summary>
        /// The constructor subscribes OnTokensRefreshed on deviceContext, so deviceContext must not
        /// be null. The optional services may be null, but ApplyProfileFromService and the
        /// kill-switch, LAN-blocker, DNS and MTU paths dereference _alwaysOnService directly, so
        /// those paths need it.
        /// </summary>
        public UserProfileManager(
            DeviceContext deviceContext,
            UserConfigManager userConfigManager,
            IWifiScannerSvc wifiScanner,
            AlwaysOnService alwaysOnService = null,
            TrustedNetworkHandler trustedNetworkHandler = null,
            SettingsEventReporter eventReporter = null,
            CallbackHolder<ISvcToUiCallbacks> svcToUiCallbacks = null,
            LanBlockerController lanBlockerController = null)
            : base()
        {
            _alwaysOnService = alwaysOnService;
            _lanBlockerController = lanBlockerController;
            _trustedNetworkHandler = trustedNetworkHandler;
            _wifiScanner = wifiScanner;
            _eventReporter = eventReporter;
            _deviceContext = deviceContext;
            _userConfigManager = userConfigManager;
            _deviceContext.OnTokensRefreshed += OnTokensRefreshed;
            _svcToUiCallbacks = svcToUiCallbacks;
        }

        /// <summary>
        /// Leaves every dependency null and subscribes to nothing. On such an instance, members
        /// that reach _deviceContext or _alwaysOnService, including the UserProfileDir setter,
        /// throw a NullReferenceException.
        /// </summary>
        public UserProfileManager()
        {
        }


        public event EventHandler ProtocolChanged;
        public event EventHandler DnsLeakFixChanged;
        public event EventHandler SettingsSaved;
        private readonly CallbackHolder<ISvcToUiCallbacks> _svcToUiCallbacks;
        private CallbackHolder<ISvcToUiCallbacks> SvcToUiCallbacksHolder => _svcToUiCallbacks;
        /// <summary>
        /// Null when no holder was passed to the constructor, so callers use the null-conditional
        /// call.
        /// </summary>
        private ISvcToUiCallbacks SvcToUiCallbacks => SvcToUiCallbacksHolder?.Value;
        /// <summary>
        /// SaveSettings2 calls OnUserProfileChanged on this when notifyCallback is true. If it is
        /// null, nothing is notified.
        /// </summary>
        internal IUserProfileCallback UserProfileCallback { get; set; }
        public UserProfile CurrentUserProfile { get; set; }
        /// <summary>
        /// Within this class the flag is only raised, never cleared. SaveSettings2 ORs in
        /// syncedWithSdpc, so after ApplyPlatformSettings it stays true until something outside
        /// resets it.
        /// </summary>
        public bool IsProfileDirty { get; set; }

        public string UserProfileDir
        {
            get => _userProfileDir;
            // The setter writes both the backing field and the device context, so the two paths
            // never differ after a set.
            set
            {
                _userProfileDir = value;
                _deviceContext.UserProfileDir = value;
            }
        }

        public AntiTamperingController AntiTampering { get; set; }

        /// <summary>
        /// Returns false only when no profile file exists and UserProfileDir is null. Otherwise it
        /// loads or imports the profile, applies anti-tampering and returns true. A load error from
        /// GetObjectFromProfile propagates to the caller as an exception.
        /// </summary>
        internal bool LoadProfile(ProfileHost host)
        {
            // The cast throws InvalidCastException if the host returns storage of another type.
            // The code below needs OutputFilePath and the encrypted-profile extensions of
            // FileStorage.
            _userProfileStorage = (FileStorage<UserProfile>)host.LocalSettingsStorageFor<UserProfile>();
            _protocolConfigDir = host.Sid;

            _LOGGER.Info("Loading user profile from: " + _userProfileStorage.OutputFilePath);

            try
            {
                // Migration runs before the existence check, so File.Exists and the later load see
                // the converted file. A failed migration is logged, and loading continues with
                // whatever file is present.
                if (_userProfileStorage.MigrateToEncrypted())
                {
                    _LOGGER.Info("UserProfile migration to encrypted format completed");
                }
            }
            catch (Exception migrationEx)
            {
                _LOGGER.Warn(migrationEx, "Migration to encrypted format failed, continuing with existing format");
            }

            // Legacy import happens only when no profile file exists. If a profile file is
            // present, any settings XML is ignored and the stored profile is loaded.
            if (!File.Exists(_userProfileStorage.OutputFilePath))
            {
                if (UserProfileDir == null)
                {
                    _LOGGER.Info("User profile is missing, cannot create new at this moment");
                    return false;
                }

                string settingsXmlPath = Path.Combine(UserProfileDir, DorlaTorProcess.GetSettingsXmlFileName());

                _LOGGER.Info("Missing user profile, trying to import settings from " + settingsXmlPath + "...");

                lock (_saveLocker)
                {
                    // If the XML is also missing, the lock is released and control drops to the
                    // normal load below, which yields a new empty profile.
                    if (File.Exists(settingsXmlPath))
                    {
                        // ImportLegacyProfile writes the encrypted profile for host.Sid itself.
                        // When the import fails it returns a fresh profile instead, so
                        // CurrentUserProfile is non-null here.
                        CurrentUserProfile = ImportLegacyProfile(host.Sid, settingsXmlPath);
                        // The first entry of LastLocations wins. For example, ["a","b"] gives "a",
                        // and an empty list falls back to LastUsedNetworkId.
                        host.Write(new VpnSvcState
                        {
                            LatestAttemptedNetworkId = CurrentUserProfile.LastLocations.FirstOrDefault() ??
                                                       CurrentUserProfile.LastUsedNetworkId
                        });
                        // Runs under _saveLocker. SaveSettings2 then takes _userProfileSync,
                        // stamps the sync time, writes through the storage bound above and
                        // regenerates the user-data JSON.
                        SaveSettings2();
                        // Any IO failure in this block is only logged. The profile was already
                        // saved, so the next launch finds the profile file and does not try the
                        // import again.
                        try
                        {
                            if (!string.IsNullOrEmpty(CurrentUserProfile.TenantId))
                            {
                                // Moves the tenant's folder from the profile directory into the
                                // SID's settings directory under the same tenant id.
                                string sourceDir = Path.Combine(UserProfileDir, CurrentUserProfile.TenantId);
                                string targetDir = Path.Combine(DorlaTorProcess.GetSettingsDirectory(host.Sid),
                                    CurrentUserProfile.TenantId);

                                Directory.CreateDirectory(targetDir);

                                if (Directory.Exists(sourceDir))
                                {
                                    // Only top-level files are copied. Copying with overwrite true
                                    // replaces same-named files already in the target, and the
                                    // recursive Delete below removes the whole source tree.
                                    foreach (string file in Directory.GetFiles(sourceDir))
                                    {
                                        _LOGGER.Trace("... copying " + file + " to " + targetDir);
                                        File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)), true);
                                    }
                                }

                                Directory.Delete(sourceDir, true);
                            }

                            // Deleting the XML ends the legacy import. It is removed only if every
                            // earlier step in this try succeeded.
                            File.Delete(settingsXmlPath);
                        }
                        catch (Exception ex)
                        {
                            _LOGGER.Error(ex, "Error importing previous settings");
                        }

                        // The import path returns here without InitServerOnLaunch, so
                        // ExtensiveLogsCollection is not reconciled with ServiceSettings on this
                        // path.
                        ApplyAntiTampering();
                        return true;
                    }
                }
            }

            // When the file is missing and no legacy XML exists either, this falls through and
            // ends up with an empty profile, because a missing file loads as a new UserProfile.
            CurrentUserProfile = GetObjectFromProfile();

            // INIT scenario
            InitServerOnLaunch();
            // Runs after the profile and the log setting are in place, so the controller receives
            // the loaded AntiTampering value.
            ApplyAntiTampering();
            return true;
        }

        /// <summary>
        /// Applies UserProfile.AntiTampering to the anti-tampering controller.
        /// Called after the user profile is loaded.
        /// </summary>
        internal void ApplyAntiTampering()
        {
            // Read once into a local, so the null check and the call use the same controller even
            // if the property is reassigned in between.
            var antiTampering = AntiTampering;
            if (antiTampering == null)
                return;

            // A missing profile or missing setting counts as disabled, so protection is switched
            // off rather than left unchanged.
            bool antiTamperingEnabled = CurrentUserProfile?.AntiTampering?.Value ?? false;
            antiTampering.EnableProtection(antiTamperingEnabled);
        }

        /// <summary>
        /// Updates CurrentUserProfile.ExtensiveLogsCollection from ServiceSettings.
        /// </summary>
        private void InitServerOnLaunch()
        {
            // Without a loaded profile there is nothing to reconcile.
            if (CurrentUserProfile is null)
                return;

            // ServiceSettings wins. For example, profile true with a service value of false or
            // null rewrites Value to false. A new setting object is built with the old Enforced
            // flag, which also covers a null setting.
            bool wasEnabled = ServiceSettings.Instance.ExtensiveLogsCollection.GetValueOrDefault(false);
            if ((CurrentUserProfile.ExtensiveLogsCollection?.Value ?? false) != wasEnabled)
            {
                CurrentUserProfile.ExtensiveLogsCollection = new UserProfileSetting<bool>
                {
                    Enforced = CurrentUserProfile.ExtensiveLogsCollection?.Enforced ?? false,
                    Value = wasEnabled
                };
            }
        }

        /// <summary>
        /// Detects tenant switch and resets tenant-specific settings.
        /// </summary>
        internal void ResetOnTenantSwitch(string newTenantId)
        {
            // A null or empty new tenant does nothing. So does a first sign-in where the profile
            // has no tenant yet, and in that case TenantId is not filled in here.
            if (CurrentUserProfile is null || string.IsNullOrEmpty(newTenantId))
                return;

            string existingTenantId = CurrentUserProfile.TenantId;

            // Only reset if switching from one non-empty tenant to another
            if (!string.IsNullOrEmpty(existingTenantId) && existingTenantId != newTenantId)
            {
                // Every field not copied into the new object falls back to UserProfile defaults,
                // among them trusted networks, kill switch, anti-tampering and the protected
                // session. The reset profile is not saved here and reaches disk on the next
                // SaveSettings2.
                _LOGGER.Warn($"TENANT SWITCH DETECTED: {existingTenantId} -> {newTenantId}. Resetting tenant-specific settings.");

                // Create fresh UserProfile with preserved user preferences and session info
                CurrentUserProfile = new UserProfile
                {
                    // --- Preserve user-local preferences ---
                    ProtocolType = CurrentUserProfile.ProtocolType,
                    StartMinimized = CurrentUserProfile.StartMinimized,
                    AutoStart = CurrentUserProfile.AutoStart,
                    ConnectOnLaunch = CurrentUserProfile.ConnectOnLaunch,
                    NotifyVPNStateChange = CurrentUserProfile.NotifyVPNStateChange,
                    AutomaticUpdates = CurrentUserProfile.AutomaticUpdates,
                    ShowIASecurityNotifications = CurrentUserProfile.ShowIASecurityNotifications,

                    // --- Preserve session info ---
                    SessionId = CurrentUserProfile.SessionId,
                    UserName = CurrentUserProfile.UserName,

                    // --- Set new tenant ---
                    TenantId = newTenantId
                };

                _LOGGER.Info($"Tenant-specific settings (UserProfile) have been reset. User preferences and session info preserved.");

                // Re-applied because the reset profile carries the default AntiTampering value,
                // which typically differs from the previous tenant's.
                ApplyAntiTampering();
            }
        }

        /// <summary>
        /// A load or decrypt error is logged and thrown on, so no empty profile stands in for the
        /// file on disk and a later save cannot overwrite it.
        /// </summary>
        private UserProfile GetObjectFromProfile()
        {
            try
            {
                // Requires _userProfileStorage to have been bound by LoadProfile. A missing file
                // loads as a new UserProfile, as the note in LoadProfile relies on.
                return UserProfileStorageExtensions.LoadEncryptedUserProfile(_userProfileStorage);
            }
            catch (Exception e)
            {
                _LOGGER.Warn(e, "Error deserializing settings");
                throw;
            }
        }

        /// <summary>
        /// Resolves its own storage from userSid instead of using _userProfileStorage. Any error,
        /// from reading the XML or from writing, is logged and turned into a fresh empty profile,
        /// so this method does not throw.
        /// </summary>
        public UserProfile ImportLegacyProfile(string userSid, string settingsFile)
        {
            try
            {
                // A null result from the legacy loader becomes an empty profile, which is still
                // written to disk.
                var oldProfile = LegacyUserProfileLoader.Load(settingsFile) ?? new UserProfile();
                FileStorage<UserProfile>
                    .ForSid(userSid)
                    .SaveEncryptedUserProfile(oldProfile, false);

                return oldProfile;
            }
            catch (Exception e)
            {
                _LOGGER.Error(e, "Error importing old settings");
                return new UserProfile();
            }
        }

        /// <summary>
        /// Uses a private UserConfigManager loaded from path, so only SelectedLanguage changes in
        /// that file and the shared _userConfigManager instance is untouched. The lock keeps this
        /// from interleaving with UpdateUserDataJson, which rewrites user config during saves.
        /// </summary>
        public void SetSelectedLanguage(string path, string language)
        {
            lock (_userProfileSync)
            {
                var userConfigManager = new UserConfigManager();
                userConfigManager.LoadConfig(path);
                userConfigManager.UserConfig.SelectedLanguage = language;
                userConfigManager.SaveConfig(path, userConfigManager.UserConfig);
            }
        }

        /// <summary>
        /// Reloads the config only to keep SelectedLanguage. Everything else is rebuilt from the
        /// device id and CurrentUserProfile, and a missing config yields an empty language. This is
        /// called only from SaveSettings2, with _userProfileSync held.
        /// </summary>
        private void UpdateUserDataJson()
        {
            _userConfigManager.LoadConfig(_protocolConfigDir);
            var currentUserConfig = _userConfigManager.UserConfig;
            var lang = currentUserConfig?.SelectedLanguage ?? string.Empty;
            var usrConfig = UserConfigManager.createUserConfig(_deviceContext.DeviceId, CurrentUserProfile, lang);
            _userConfigManager.SaveConfig(_protocolConfigDir, usrConfig);
        }

        /// <summary>
        /// Writes in this order: encrypted file, SettingsSaved event, user-data JSON, registry
        /// value. A throw at any step is logged and skips the steps after it. The callback in
        /// finally still fires with the in-memory profile when notifyCallback is true, even after a
        /// failed write.
        /// </summary>
        public void SaveSettings2(bool notifyCallback = false, bool syncedWithSdpc = false)
        {
            lock (_userProfileSync)
            {
                _LOGGER.Trace($"SaveSettings({syncedWithSdpc}, {CurrentUserProfile}) => {_userProfileStorage}");

                // Session0 配置下，如果 _userProfileStorage 为 null（未登录状态），跳过保存
                if (_userProfileStorage == null)
                {
                    _LOGGER.Warn("[PreLogin] Skipping SaveSettings - _userProfileStorage not initialized (Session0 flow). Data preserved in-memory for later restoration.");
                    return;
                }

                try
                {
                    // This stamp is what ApplyProfileFromService compares incoming profiles
                    // against. It is set in memory even if the write below fails.
                    CurrentUserProfile.LastSyncedDateTimeUtc = DateTime.UtcNow;
                    IsProfileDirty = IsProfileDirty || syncedWithSdpc;
                    _userProfileStorage.SaveEncryptedUserProfile(CurrentUserProfile, false);
                    SettingsSaved?.Invoke(this, EventArgs.Empty);
                    UpdateUserDataJson();

                    // Mirrors AutomaticUpdates into a registry value under the product key on
                    // every successful save.
                    RegistryManager.SetValue($@"SOFTWARE\{DorlaTorProcess.ProductName}", Constants.AutomaticUpdatesRegVal,
                        CurrentUserProfile.AutomaticUpdates);
                }
                catch (Exception e)
                {
                    _LOGGER.Warn(e, "Failed to save profile settings.");
                }
                finally
                {
                    if (notifyCallback)
                    {
                        UserProfileCallback?.OnUserProfileChanged(new OnUserProfileChangedArgs
                        {
                            userProfile = CurrentUserProfile,
                            syncedWithSdpc = syncedWithSdpc,
                        });
                    }
                }
            }
        }

        /// <summary>
        /// The old setting values are captured before the lock and before CurrentUserProfile is
        /// replaced, because the pushes after the lock compare old against new. After a
        /// newer-or-equal profile is adopted and saved, trusted SSIDs and always-on are pushed
        /// every time. Other service settings are pushed only where their boolean value differs.
        /// </summary>
        public void ApplyProfileFromService(UserProfile userProfile)
        {
            var existingTrustedWifi = CurrentUserProfile.TrustedWifi;
            var existingAutoWifiSecurity = CurrentUserProfile.AutoWifiSecurity;
            var existingExtensiveLogs = CurrentUserProfile.ExtensiveLogsCollection;
            var existingShowIASecurityNotifications = CurrentUserProfile.ShowIASecurityNotifications;
            var existingKillSwitch = CurrentUserProfile.KillSwitch;
            var existingAllowLocal = CurrentUserProfile.AllowLocalPrinterConnections;
            var existingBlockLan = CurrentUserProfile.BlockLanWhenConnectedToVpn;
            lock (_userProfileSync)
            {
                _LOGGER.Trace($"{CurrentUserProfile.LastSyncedDateTimeUtc} ?=? {userProfile.LastSyncedDateTimeUtc}");
                // Equal timestamps are accepted, so a profile saved in the same tick still
                // applies; an older incoming profile is dropped and the service updates below
                // are skipped.
                if (CurrentUserProfile.LastSyncedDateTimeUtc <= userProfile.LastSyncedDateTimeUtc)
                {
                    // Must run before the assignment below, because LogUserProfileChange compares
                    // CurrentUserProfile with the incoming profile.
                    LogUserProfileChange(userProfile);
                    _LOGGER.Trace($"{CurrentUserProfile.ProtocolType} ?!= {userProfile.ProtocolType}");
                    var protocolChanged = userProfile.ProtocolType != CurrentUserProfile.ProtocolType;
                    // Kept before the swap so the log line can show the old and new protocol.
                    var oldProtocol = CurrentUserProfile.ProtocolType;
                    CurrentUserProfile = userProfile;
                    if (protocolChanged)
                    {
                        _LOGGER.Info($"Protocol changed: {oldProtocol} -> {CurrentUserProfile.ProtocolType}");
                        ProtocolChanged?.Invoke(this, EventArgs.Empty);
                    }

                    // notifyCallback true hands the new profile to UserProfileCallback, and
                    // syncedWithSdpc false leaves IsProfileDirty as it was. The save restamps
                    // LastSyncedDateTimeUtc to now. For example, a copy stamped 10:00 that is
                    // saved at 10:05 makes a second copy stamped 10:00 count as older, so it is
                    // dropped.
                    SaveSettings2(true, false);
                }
                else
                {
                    return;
                }
            }

            // Update trusted WiFi networks
            SetTrustedSsids(CurrentUserProfile.TrustedWifiNetworks?.ToArray());

            // Update always-on feature via function call
            _alwaysOnService.EnableAlwaysOn((bool)CurrentUserProfile.AlwaysOnEnabled);

            // Update dns leak fix via function call 
            if (_alwaysOnService.IsDnsLeakFixEnabled().GetAwaiter().GetResult() != (bool)userProfile.DnsLeakFix)
            {
                // Reached when the service's live state differs from the incoming value rather
                // than from the old profile value. A service that drifted is therefore corrected
                // even when the profile itself did not change.
                _alwaysOnService.EnableDnsLeakFix((bool)CurrentUserProfile.DnsLeakFix);
                DnsLeakFixChanged?.Invoke(this, EventArgs.Empty);
            }

            // Update trustedWiFi only if there was something relevant to service worker
            if ((bool)existingTrustedWifi != (bool)userProfile.TrustedWifi)
            {
                // Changes ServiceSettings and tells the UI only when the enabled flag flipped. The
                // SSID list itself was already pushed above.
                TrustedWifiChanged((bool)userProfile.TrustedWifi);
            }

            if ((bool)existingAutoWifiSecurity != (bool)userProfile.AutoWifiSecurity)
            {
                AutomaticWifiSecurityChanged((bool)userProfile.AutoWifiSecurity);
            }

            if ((bool)existingExtensiveLogs != (bool)userProfile.ExtensiveLogsCollection)
            {
                ExtensiveLogsChanged((bool)userProfile.ExtensiveLogsCollection);
            }

            // Uses Value with null treated as false, so a missing old setting that becomes true
            // counts as turning on. The LAN blocker controller hears only about transitions, never
            // about a value that stayed the same.
            var previousExtensiveLogs = existingExtensiveLogs?.Value ?? false;
            var newExtensiveLogs = (bool)userProfile.ExtensiveLogsCollection;
            if (!previousExtensiveLogs && newExtensiveLogs)
            {
                // Extensive logging has been turned on.
                _lanBlockerController?.ExtensiveLogsEnabled();
            }
            else if (previousExtensiveLogs && !newExtensiveLogs)
            {
                // Extensive logging has been turned off.
                _lanBlockerController?.ExtensiveLogsDisabled();
            }

            // A null setting in the incoming profile turns notifications on in ServiceSettings.
            if ((bool)existingShowIASecurityNotifications != (bool)userProfile.ShowIASecurityNotifications)
            {
                // INFO: Update static configuration here for more layers.
                ServiceSettings.Instance.EnableSecurityNotifications = userProfile.ShowIASecurityNotifications?.Value ?? true;
                _LOGGER.Info($"User changed security notifications via UI: {userProfile.ShowIASecurityNotifications?.Value}");
            }

            var killSwitchSettings = _alwaysOnService.GetKillSwitchSettings();

            if (killSwitchSettings != null)
            {
                // The two checks are independent. A kill-switch change is pushed by itself, and a
                // printer change pushes both values. SetKillSwitch writes only when a value
                // actually differs from the service's current settings.
                if ((bool)existingKillSwitch != (bool)userProfile.KillSwitch)
                {
                    SetKillSwitch((bool)userProfile.KillSwitch);
                }

                if ((bool)existingAllowLocal != (bool)userProfile.AllowLocalPrinterConnections)
                {
                    SetKillSwitch((bool)userProfile.KillSwitch, (bool)userProfile.AllowLocalPrinterConnections);
                }
            }

            // LAN Blocker settings - managed independently from Kill Switch
            var lanBlockerSettings = _alwaysOnService.GetLanBlockerSettings();
            // Pushed only when the profile value changed. SetLanBlocker again skips the write if
            // the service already matches.
            if (lanBlockerSettings != null && (bool)existingBlockLan != (bool)userProfile.BlockLanWhenConnectedToVpn)
            {
                SetLanBlocker((bool)userProfile.BlockLanWhenConnectedToVpn);
            }
        }

        private void ExtensiveLogsChanged(bool newValue)
        {
            // Forwards straight to the service. The caller decides whether anything changed.
            _alwaysOnService.SetAdvancedLogCollection(newValue);
        }

        /// <summary>
        /// The service is switched off first and always, even when the profile already says off.
        /// The profile is rewritten and saved with the UI callback only when it was on.
        /// </summary>
        public void DisableExtensiveLogs()
        {
            _alwaysOnService.SetAdvancedLogCollection(false);
            lock (_userProfileSync)
            {
                if (!(CurrentUserProfile?.ExtensiveLogsCollection?.Value ?? false))
                    return;

                // Replaced with a new setting object converted from false rather than mutated in
                // place.
                CurrentUserProfile.ExtensiveLogsCollection = (UserProfileSetting<bool>)false;
                SaveSettings2(true, false);
            }
        }

        private void AutomaticWifiSecurityChanged(bool newValue)
        {
            _alwaysOnService.EnableAutoWifiSecurity(newValue);
        }

        private void TrustedWifiChanged(bool newValue)
        {
            // Use static config for immediate access in network filters
            ServiceSettings.Instance.TrustedSsidsEnabled = newValue;
            // Writes ServiceSettings first, then tells the UI. With no callback holder, only the
            // setting changes.
            SvcToUiCallbacks?.OnTrustedWifiNetworksEnabled(newValue);
        }

        /// <summary>
        /// Reports one settings event for each flag that differs between the current profile and
        /// newVal, under a category name and an enable or disable action. For example,
        /// StartMinimized going from false to true reports General Settings with
        /// enable_start_minimized.
        /// </summary>
        private void LogUserProfileChange(UserProfile newVal)
        {
            if (CurrentUserProfile.StartMinimized != newVal.StartMinimized)
            {
                _eventReporter.ReportEvent(ReportingEvent.BuildSettingsEvent("General Settings",
                    newVal.StartMinimized ? "settings|general|enable_start_minimized" : "settings|general|disable_start_minimized"));
            }

            if ((bool)CurrentUserProfile.AlwaysOnEnabled != (bool)newVal.AlwaysOnEnabled)
            {
                _eventReporter.ReportEvent(ReportingEvent.BuildSettingsEvent("Network Settings",
                    (bool)newVal.AlwaysOnEnabled ? "settings|network|enable_always_on" : "settings|network|disable_always_on"));
            }

            if ((bool)CurrentUserProfile.AutoStart != (bool)newVal.AutoStart)
            {
                _eventReporter.ReportEvent(ReportingEvent.BuildSettingsEvent("General Settings",
                    (bool)newVal.AutoStart ? "settings|general|enable_auto_launch" : "settings|general|disable_auto_launch"));
            }

            if ((bool)CurrentUserProfile.ConnectOnLaunch != (bool)newVal.ConnectOnLaunch)
            {
                _eventReporter.ReportEvent(ReportingEvent.BuildSettingsEvent("General Settings",
                    (bool)newVal.ConnectOnLaunch ? "settings|general|enable_connect_on_launch" : "settings|general|disable_connect_on_launch"));
            }

            if ((bool)CurrentUserProfile.NotifyVPNStateChange != (bool)newVal.NotifyVPNStateChange)
            {
                _eventReporter.ReportEvent(ReportingEvent.BuildSettingsEvent("General Settings",
                    (bool)newVal.NotifyVPNStateChange ? "settings|general|enable_notifications" : "settings|general|disable_notifications"));
            }

            if ((bool)CurrentUserProfile.AutomaticUpdates != (bool)newVal.AutomaticUpdates)
            {
                _eventReporter.ReportEvent(ReportingEvent.BuildSettingsEvent("General Settings",
                    (bool)newVal.AutomaticUpdates ? "settings|general|enable_automatic_updates" : "settings|general|disable_automatic_updates"));
            }

            if ((bool)CurrentUserProfile.AutoWifiSecurity != (bool)newVal.AutoWifiSecurity)
            {
                _eventReporter.ReportEvent(ReportingEvent.BuildSettingsEvent("Network Settings",
                    (bool)newVal.AutoWifiSecurity ? "settings|network|enable_wifi_security" : "settings|network|disable_wifi_security"));
            }

            if ((bool)CurrentUserProfile.TrustedWifi != (bool)newVal.TrustedWifi)
            {
                _eventReporter.ReportEvent(ReportingEvent.BuildSettingsEvent("Network Settings",
                    (bool)newVal.TrustedWifi ? "settings|network|enable_trusted_networks" : "settings|network|disable_trusted_networks"));
            }
        }

        public void ApplyPlatformSettings(AppSettings appSettings)
        {
            // The merged Windows platform settings are the only input. Each field is folded into
            // the profile in UpdateProfile.
            var val = appSettings.GetMergedWinPlatformSettings();

            UpdateProfile(val);
            // The method group is passed as a message generator, so the profile is serialized only
            // when trace logging is enabled.
            _LOGGER.Trace(BuildPlatformSettingsLogMessage);
            // Saves with the UI callback and syncedWithSdpc true, which sets IsProfileDirty.
            SaveSettings2(true, true);
        }

        /// <summary>
        /// Each field goes through MergePlatformSettingValue, which returns the setting to store
        /// and takes a lambda that acts on the new platform value. The lambdas push values into
        /// AlwaysOnService, ServiceSettings, the handlers or the UI. For several fields a temporary
        /// setting is merged and the return value discarded, so only the lambda changes the
        /// profile.
        /// </summary>
        private void UpdateProfile(PlatformSettings val)
        {
            bool defaultProtocolChanged = false;
            // The default protocol is always sent as enforced. Unknown or missing names map to
            // WireGuard. ProtocolChanged fires only when the default changed and the user's
            // selection is Auto, because only then does the protocol in effect move.
            CurrentUserProfile.DefaultProtocol = CurrentUserProfile.DefaultProtocol.MergePlatformSettingValue(
                new PlatformSetting<ProtocolType>
                {
                    EnforceClientValue = true,
                    Value = MapPlatformProtocolToProtocolType(val.DefaultProtocol.Value)
                },
                _ => defaultProtocolChanged = true);

            if (defaultProtocolChanged && CurrentUserProfile.ProtocolType == ProtocolType.Auto)
            {
                ProtocolChanged?.Invoke(this, EventArgs.Empty);
            }

            // Marks the incoming value enforced before merging. The null-conditional skips this
            // when the platform did not send the field.
            val.ForcedUpdate?.EnsureEnforced();
            CurrentUserProfile.ForcedUpdate = CurrentUserProfile.ForcedUpdate.MergePlatformSettingValue(val.ForcedUpdate,
                newVal => { });

            // An always-on change also switches autorun to the same value, tagged with the
            // platform-settings reason.
            CurrentUserProfile.AlwaysOnEnabled = CurrentUserProfile.AlwaysOnEnabled.MergePlatformSettingValue(
                val.AlwaysOn,
                (newVal) =>
                {
                    _alwaysOnService.EnableAlwaysOn(newVal.Value);
                    Autorun.Instance.Enable(newVal.Value, AutorunReason.ClientPlatformSettings);
                });

            CurrentUserProfile.DisableSignOut = CurrentUserProfile.DisableSignOut.MergePlatformSettingValue(
                val.DisableSignOut,
                newVal => { /* not implemented */ });

            CurrentUserProfile.BlockUninstall = CurrentUserProfile.BlockUninstall.MergePlatformSettingValue(
                val.BlockUninstall,
                newVal => { /* not implemented */ });

            // After this merge the controller is set from the profile every time UpdateProfile
            // runs, whether or not the value changed.
            CurrentUserProfile.AntiTampering = CurrentUserProfile.AntiTampering.MergePlatformSettingValue(
                val.AntiTampering,
                newVal => { /* not implemented */ });

            // Propagate AntiTampering setting to the anti-tampering controller (both directions: Enable/Disable)
            AntiTampering?.EnableProtection(CurrentUserProfile.AntiTampering?.Value ?? false);

            CurrentUserProfile.AutoWifiSecurity =
                CurrentUserProfile.AutoWifiSecurity.MergePlatformSettingValue(
                    val.AutomaticWiFiSecurity,
                    (newVal) =>
                    {
                        // Skips the service call when ServiceSettings already holds the new value.
                        if (IsAutoWifiSecurityEnabled() == newVal.Value)
                            return;

                        AutomaticWifiSecurityChanged(newVal.Value);
                    });

            CurrentUserProfile.ShowIASecurityNotifications = CurrentUserProfile.ShowIASecurityNotifications.MergePlatformSettingValue(
                val.ShowIASecurityNotifications,
                newVal =>
                {
                    // INFO: Update static configuration here for more layers.
                    if (ServiceSettings.Instance.EnableSecurityNotifications == newVal.Value)
                        return;

                    ServiceSettings.Instance.EnableSecurityNotifications = newVal.Value;
                });

            // SetKillSwitch without a printer argument leaves the service's local-printer flag as
            // it is.
            CurrentUserProfile.KillSwitch = CurrentUserProfile.KillSwitch.MergePlatformSettingValue(
                val.KillSwitch,
                newVal => { SetKillSwitch(newVal.Value); });

            CurrentUserProfile.BlockLanWhenConnectedToVpn = CurrentUserProfile.BlockLanWhenConnectedToVpn.MergePlatformSettingValue(
                val.BlockLanWhenConnectedToVpn,
                newVal => { SetLanBlocker(newVal.Value); });


            // The platform field DnsLeakStub feeds the profile's DnsLeakFix. The service's live
            // state is queried, and it is changed, with DnsLeakFixChanged raised, only when it
            // differs.
            CurrentUserProfile.DnsLeakFix = CurrentUserProfile.DnsLeakFix.MergePlatformSettingValue(
                val.DnsLeakStub,
                newVal =>
                {
                    bool dnsLeakEnabled = _alwaysOnService.IsDnsLeakFixEnabled().GetAwaiter().GetResult();

                    if (newVal.Value != dnsLeakEnabled)
                    {
                        _alwaysOnService.EnableDnsLeakFix(newVal.Value);
                        DnsLeakFixChanged?.Invoke(this, EventArgs.Empty);
                    }
                });

            // Same query-then-set pattern as DNS, but no event is raised.
            CurrentUserProfile.MtuDetectionEnabled = CurrentUserProfile.MtuDetectionEnabled.MergePlatformSettingValue(
                val.MtuDetectionEnabled,
                (newVal) =>
                {
                    bool mtuDetectionEnabled = _alwaysOnService.IsMtuDetectionEnabled().GetAwaiter().GetResult();

                    if (newVal.Value != mtuDetectionEnabled)
                    {
                        _alwaysOnService.EnableMtuDetection(newVal.Value);
                    }
                });

            var trustedWiFiLock = new PlatformSetting<bool>
            {
                // The field is "TrustedWiFiNetworksLocked", but the thrift property is "TrustedSSIDs".
                EnforceClientValue = val.TrustedSSIDs.EnforceClientValue
                // There is no corresponding "value" here, because that is the purpose of the trustedSsids property.
            };
            // The callback only copies EnforceClientValue into Enforced, creating the setting
            // first if it is null. The lock flag therefore follows the enforcement of the
            // platform's TrustedSSIDs.
            CurrentUserProfile.TrustedWiFiNetworksLocked = CurrentUserProfile.TrustedWiFiNetworksLocked.MergePlatformSettingValue(
                trustedWiFiLock,
                newVal =>
                {
                    if (CurrentUserProfile.TrustedWiFiNetworksLocked is null)
                        CurrentUserProfile.TrustedWiFiNetworksLocked = new UserProfileSetting<bool>();

                    CurrentUserProfile.TrustedWiFiNetworksLocked.Enforced = newVal.EnforceClientValue;
                });

            // Seeded with the current list when TrustedWifi is on, and with an empty array
            // otherwise. Its merged return value is discarded.
            var trustedWiFiSsids = new UserProfileSetting<string[]>{
                Value = (bool)CurrentUserProfile.TrustedWifi ? CurrentUserProfile.TrustedWifiNetworks.ToArray() : Array.Empty<string>(),
            };
            SetEnforcedTrustedSsids(null); // Reset the list of enforced SSIDs.
            // Because the enforced list was cleared just above, no enforced SSIDs from an earlier
            // call remain if this lambda does not run.
            trustedWiFiSsids.MergePlatformSettingValue(
                val.TrustedSSIDs,
                newVal =>
                {
                    // Only an enforced list overwrites the profile. TrustedWifi becomes true when
                    // the list is non-empty: two SSIDs give true, and an empty array gives false.
                    if (newVal.EnforceClientValue)
                    {
                        if (CurrentUserProfile.TrustedWifi is null)
                        {
                            CurrentUserProfile.TrustedWifi = new UserProfileSetting<bool>
                            {
                                Enforced = true,
                                Value = newVal.Value.Length > 0
                            };
                        }
                        else
                        {
                            CurrentUserProfile.TrustedWifi.Value = newVal.Value.Length > 0;
                        }

                        CurrentUserProfile.TrustedWifiNetworks = newVal.Value.ToList();
                    }

                    // A non-enforced value still updates ServiceSettings and the UI, but the
                    // enforced list stays null. A null Value reports trusted Wi-Fi as off.
                    SetEnforcedTrustedSsids(newVal.EnforceClientValue ? newVal.Value : null);
                    TrustedWifiChanged(newVal.Value?.Length > 0);
                });

            // Same pattern as SSIDs. A temporary copy is merged, and the profile is overwritten
            // only when the value is enforced.
            val.TrustedWiredNetworks?.EnsureEnforced();
            var trustedWiredNetworks = (UserProfileSetting<TrustedWiredNetworkSetting[]>)CurrentUserProfile.TrustedWiredNetworks?.ToArray();
            trustedWiredNetworks.MergePlatformSettingValue(
                val.TrustedWiredNetworks,
                newVal =>
                {
                    if (newVal.EnforceClientValue)
                    {
                        CurrentUserProfile.TrustedWiredNetworks = newVal.Value?.ToList();
                    }

                    // The assignment inside the argument stores the list in ServiceSettings and
                    // passes the same array to the handler, whether or not it is enforced.
                    _trustedNetworkHandler.UpdateWiredNetworks(
                        ServiceSettings.Instance.TrustedWiredNetworks = newVal.Value);
                });

            // Unlike wired networks, ServiceSettings here is updated only when the value is
            // enforced.
            val.TrustedWebServers?.EnsureEnforced();
            var trustedWebServers = (UserProfileSetting<TrustedWebServer[]>)CurrentUserProfile.TrustedWebServers?.ToArray();
            trustedWebServers.MergePlatformSettingValue(
                val.TrustedWebServers,
                newVal =>
                {
                    if (newVal.EnforceClientValue)
                    {
                        CurrentUserProfile.TrustedWebServers = newVal.Value?.ToList();

                        // Use static config for immediate access in network filters
                        ServiceSettings.Instance.TrustedWebServers = newVal.Value;
                    }
                });

            CurrentUserProfile.TrustedWiredNetworksEnabled =
                CurrentUserProfile.TrustedWiredNetworksEnabled.MergePlatformSettingValue(
                    val.TrustedWiredNetworksEnabled,
                    newVal =>
                    {
                        // The assignment inside the argument stores the flag in ServiceSettings
                        // and passes the same value to GlobalEnable.
                        _trustedNetworkHandler.GlobalEnable(ServiceSettings.Instance.TrustedWiredNetworksEnabled = newVal.Value);
                    });

            // Only update SignOutOnIdle if the platform setting is explicitly set (not null).
            // If the platform doesn't send this setting, preserve the user/admin profile value.
            if (val.SignOutOnIdle != null)
            {
                CurrentUserProfile.SignOutOnIdle = val.SignOutOnIdle.Value;
            }

            // Update HiddenResetAgentButton setting from backend
            val.HiddenResetAgentButton?.EnsureEnforced();
            CurrentUserProfile.HiddenResetAgentButton = CurrentUserProfile.HiddenResetAgentButton.MergePlatformSettingValue(
                val.HiddenResetAgentButton,
                _ => { });

            // Update AutomaticUpdates setting from backend
            CurrentUserProfile.AutomaticUpdates = CurrentUserProfile.AutomaticUpdates.MergePlatformSettingValue(
                val.AutomaticUpdates,
                _ => { /* not implemented */ });

            // NotifyConnectDisconnect maps onto the profile's NotifyVPNStateChange. This merge and
            // the ConnectOnLaunch merge only store the merged value in the profile.
            CurrentUserProfile.NotifyVPNStateChange = CurrentUserProfile.NotifyVPNStateChange.MergePlatformSettingValue(
                val.NotifyConnectDisconnect,
                _ => { /* not implemented */ });

            CurrentUserProfile.ConnectOnLaunch = CurrentUserProfile.ConnectOnLaunch.MergePlatformSettingValue(
                val.ConnectOnLaunch,
                _ => { /* not implemented */ });
        }

        /// <summary>
        /// Blocks on the service's async getter, edits only the fields that differ, and writes back
        /// once if anything changed. A null localPrinterConnectivityStatus leaves the printer field
        /// alone. Missing service values count as false, so a null service value with newValue
        /// false causes no write.
        /// </summary>
        public void SetKillSwitch(bool newValue, bool? localPrinterConnectivityStatus = null)
        {
            var killSwitchSettings = _alwaysOnService.GetKillSwitchSettings().GetAwaiter().GetResult();
            if (killSwitchSettings != null)
            {
                var updated = false;
                if (newValue != killSwitchSettings.IsKillSwitchEnabled.GetValueOrDefault(false))
                {
                    killSwitchSettings.IsKillSwitchEnabled = newValue;
                    updated = true;
                }

                if (localPrinterConnectivityStatus != null)
                {
                    var local = localPrinterConnectivityStatus.Value;
                    if (local != killSwitchSettings.IsLocalPrinterConnectionAllowed.GetValueOrDefault(false))
                    {
                        killSwitchSettings.IsLocalPrinterConnectionAllowed = local;
                        updated = true;
                    }
                }

                if (updated)
                {
                    _alwaysOnService.SetKillSwitchSettings(killSwitchSettings);
                }
            }
        }

        /// <summary>
        /// Same read, compare and write-once pattern as SetKillSwitch. A null service value counts
        /// as disabled.
        /// </summary>
        public void SetLanBlocker(bool newValue)
        {
            var lanBlockerSettings = _alwaysOnService.GetLanBlockerSettings().GetAwaiter().GetResult();
            if (lanBlockerSettings != null)
            {
                var updated = false;
                if (newValue != lanBlockerSettings.IsLanBlockerEnabled.GetValueOrDefault(false))
                {
                    lanBlockerSettings.IsLanBlockerEnabled = newValue;
                    updated = true;
                }

                if (updated)
                {
                    _alwaysOnService.SetLanBlockerSettings(lanBlockerSettings);
                }
            }
        }

        /// <summary>
        /// Static, so it touches only the process-wide ServiceSettings instance. A null array is
        /// stored as given, as happens when the profile has no list.
        /// </summary>
        internal static void SetTrustedSsids(string[] val)
        {
            DorlaTor.Service.ServiceSettings.Instance.TrustedSsids = val;
        }

        /// <summary>
        /// Subscribed to DeviceContext.OnTokensRefreshed. c's string form is protected and stored,
        /// and b is only logged. With a loaded profile the session goes through SaveSettings2.
        /// Otherwise it is written straight into the file for the session user's SID. Any exception
        /// is logged here and does not reach the event source.
        /// </summary>
        private void OnTokensRefreshed(object a, Session b, Session c)
        {
            try
            {
                if (c != null)
                {
                    string unprotectedSessionUpdate = c.ToString();
                    string newSessionUpdate = StringProtection.Protect(unprotectedSessionUpdate);
                    if (CurrentUserProfile != null)
                    {
                        _LOGGER.Info(
                            $"onTokensRefreshed: changing the user-profile session object. newSession: {LogDataSecurity.RemoveSensitiveData(c.ToString())}, " +
                            $"oldSession: {(b != null ? LogDataSecurity.RemoveSensitiveData(b.ToString()) : null)}");
                        CurrentUserProfile.ProtectedSdpSession = newSessionUpdate;
                        // SaveSettings2 skips the write when storage is not yet bound, leaving the
                        // session in memory only.
                        SaveSettings2();
                    }
                    else
                    {
                        _LOGGER.Warn(
                            $"onTokensRefreshed: CurrentUserProfile is null, saving directly to storage. newSession: {LogDataSecurity.RemoveSensitiveData(c.ToString())}, " +
                            $"oldSession: {(b != null ? LogDataSecurity.RemoveSensitiveData(b.ToString()) : null)}");
                        SaveSessionToUserProfileStorage(newSessionUpdate);
                    }
                }
                else
                {
                    _LOGGER.Warn("onTokensRefreshed: newSession is null. Old session: " +
                        (b != null ? LogDataSecurity.RemoveSensitiveData(b.ToString()) : null));
                }
            }
            catch (Exception e)
            {
                _LOGGER.Error(e, "Failed to process new session object");
            }
        }

        /// <summary>
        /// Loads, edits and rewrites the encrypted file under _userProfileSync. It returns without
        /// writing when there is no SID or no file, so a session refresh here does not create a
        /// profile. A load error propagates to the caller's catch.
        /// </summary>
        private void SaveSessionToUserProfileStorage(string protectedSessionCon)
        {
            lock (_userProfileSync)
            {
                string sid = _deviceContext.SessionUserSid;
                if (string.IsNullOrEmpty(sid))
                {
                    _LOGGER.Warn("SaveSessionToUserProfileStorage: SessionUserSid is null or empty, cannot persist");
                    return;
                }

                var storage = FileStorage<UserProfile>.ForSid(sid);
                string profilePath = storage.OutputFilePath;
                if (!File.Exists(profilePath))
                {
                    _LOGGER.Warn($"SaveSessionToUserProfileStorage: no profile at {profilePath}");
                    return;
                }

                var profile = UserProfileStorageExtensions.LoadEncryptedUserProfile(storage);

                profile.ProtectedSdpSession = protectedSessionCon;
                storage.SaveEncryptedUserProfile(profile, false);
                _LOGGER.Info("SaveSessionToUserProfileStorage: persisted refreshed session to UserProfile");
            }
        }

        /// <summary>
        /// Only forwards to the device context. UserProfileDir is set separately.
        /// </summary>
        public void SetUserSid(string sid)
        {
            _deviceContext.UserSid = sid;
        }

        private static ProtocolType MapPlatformProtocolToProtocolType(string val)
        {
            // Case-insensitive: "WireGuard" and "wireguard" both match. Null or any other name
            // falls back to WireGuard, so Auto is not produced here.
            return val?.ToLowerInvariant() switch
            {
                "wireguard" => ProtocolType.WireGuard,
                "openvpn" => ProtocolType.OpenVPN,
                _ => ProtocolType.WireGuard,
            };
        }

        /// <summary>
        /// Serializes the whole profile to JSON and strips sensitive data before it reaches the
        /// log.
        /// </summary>
        private string BuildPlatformSettingsLogMessage() => $"Platform settings changed : {LogDataSecurity.RemoveSensitiveData(JsonConvert.SerializeObject(CurrentUserProfile))}";
        internal static bool IsAutoWifiSecurityEnabled() => ServiceSettings.Instance.AutoWifiSecurityEnabled;
        /// <summary>
        /// Passing null clears the enforced list, as UpdateProfile does before merging SSIDs.
        /// </summary>
        internal static void SetEnforcedTrustedSsids(string[] a) => ServiceSettings.Instance.EnforcedTrustedSsids = a;
    }
}
