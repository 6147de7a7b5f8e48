/*
 * Holds the current user profile and keeps it in step with its file storage, a per-sid cache, a
 * registry value, the VPN controller, ServiceSettings.Instance and the UI callbacks. LoadSettings
 * must run first: it binds the file storage and sid, then either imports a legacy settings.xml or
 * loads the stored profile. After that, changes arrive as a whole profile through
 * ApplyServerProfile, as merged platform settings through UpdateSettings, or as a new session
 * through OnTokensRefreshed. Each of these can end in SaveSettings2, which stamps the sync time
 * and writes every store under _saveLock. Subscribers to the two event fields hear about protocol
 * and DNS leak fix changes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Storage;
using ProtocolType = DorlaTor.Core.Ipc.Model.ProtocolType;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Security;
using DorlaTor.Core.Settings;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.SwgAlwaysOnCache;
using DorlaTor.Service;
using ProfileSettings;
using Newtonsoft.Json;

namespace UserSettings
{
    /// <summary>
    /// This class contains all the properties and methods for the user profile settings.
    /// </summary>
    public class SettingsManager : UserProfiles.IProfileStore
    {
        // **** private static variables *****
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();


        // **** private variables *****
        private readonly object _saveLock;

        // mutex for settings file import
        private readonly object _importLock;

        /// <summary>
        /// Bound in LoadSettings and null until then, so an earlier SaveSettings2 fails inside its
        /// try, logs a warning and writes nothing.
        /// </summary>
        private FileStorage<UserProfile> _profileStorage;

        // reference to current network handler
        private readonly KY1VPxwmYhoJbsBIv52T.VpnController _vpnController;

        // detected settings file path
        private string _sid;
        /// <summary>
        /// Optional in the constructor. ValidateChange calls i3swGh1WSu3() on it, and
        /// UpdateSettings passes it the trusted wired values, so those paths need it supplied.
        /// </summary>
        private readonly iyRugHwG3clsRoxkYVDo.ProfileSession _trustedWiredNetworks;

        // reference to Analytics report class
        private readonly DorlaTor.Telemetry.GrpcEventReporter _eventReporter;

        /// <summary>
        /// This will hold the storage manager instance that queries on storage manager classes.
        /// </summary>
        private readonly KZNEPAwK5PmAWIQLuyX6.SessionManager _sessionManager;
        /// <summary>
        /// SaveSettings2 hands it each saved profile under the key _sid.
        /// </summary>
        private readonly CacheService _cacheService;
        /// <summary>
        /// Passed to NetworkChecker.Iinwn1UPHpN in ValidateChange; that result feeds the automatic
        /// Wi-Fi security term.
        /// </summary>
        private readonly IWifiScannerSvc _wifiScanner;
        /// <summary>
        /// Starts as an empty string in both constructors. LoadSettings combines it with the legacy
        /// file name and the tenant id to find old files.
        /// </summary>
        private string _settingsDirectory;
        /// <summary>
        /// GetUiCallback fetches the UI callback from this holder. When the holder is null, the UI
        /// notices from SetTrustedWifiEnabled are skipped.
        /// </summary>
        private readonly DorlaTor.Core.Ipc.Client.CallbackHolder<ISvcToUiCallbacks> _uiCallbacks;

        // callback interface to notify on changes
        private IUserProfileCallback _userProfileCallback;

        // this holds the IUserProfileCallback userProfile reference
        private UserProfile _userProfile;
        /// <summary>
        /// SaveSettings2 ORs its syncedWithSdpc argument into this flag, so once true it stays true
        /// until SetSettingsDirty(false) is called.
        /// </summary>
        private bool _settingsDirty;

        // event that notifies about network protocol change
        private EventHandler _protocolChanged;

        // event that notifies DNS leak fix changes
        private EventHandler _dnsLeakFixChanged;

        // callback holder for communications with UI
        private DorlaTor.Core.Ipc.Client.CallbackHolder<ISvcToUiCallbacks> GetUiCallbacks()
        {
            return _uiCallbacks;
        }

        /// <summary>
        /// UI callback connection
        /// </summary>
        private ISvcToUiCallbacks GetUiCallback()
        {
            // Returns null when no holder was supplied, so every caller uses ?. before calling
            // into the UI.
            return GetUiCallbacks()?.tvtbJAlRIRx();
        }


        /// <summary>
        /// Client side callback for User Profile.
        /// </summary>
        internal IUserProfileCallback GetUserProfileCallback()
        {
            return _userProfileCallback;
        }

        internal void SetUserProfileCallback(IUserProfileCallback a)
        {
            // Replaces any earlier callback. SaveSettings2 with notifyUi true calls whichever
            // callback is set at that moment.
            _userProfileCallback = a;
        }

        /// <summary>
        /// This represents the actual profile that is currently being
        /// used in the client.
        /// </summary>
        public UserProfile GetProfile()
        {
            return _userProfile;
        }

        public void SetProfile(UserProfile value)
        {
            // Only swaps the reference; nothing reaches storage until SaveSettings2 runs.
            _userProfile = value;
        }

        public bool IsSettingsDirty()
        {
            return _settingsDirty;
        }

        public void SetSettingsDirty(bool value)
        {
            _settingsDirty = value;
        }

        public string GetSettingsDirectory()
        {
            return _settingsDirectory;
        }

        public void SetSettingsDirectory(string value)
        {
            _settingsDirectory = value;
            // Also passes the directory to dJFwDEn0hPW on the session manager. This needs the
            // constructor that takes a SessionManager, because the parameterless one leaves
            // _sessionManager null.
            _sessionManager.dJFwDEn0hPW(value);
        }

        public void AddProtocolChangedHandler(EventHandler value)
        {
            // This is a lock-free add. The new delegate list is built from a snapshot and
            // published with CompareExchange only if the field still holds that snapshot;
            // otherwise the loop retries with the newer list. Two threads adding A and B at once
            // therefore both end in the list.
            EventHandler eventHandler = _protocolChanged;
            EventHandler eventHandler2;
            do
            {
                eventHandler2 = eventHandler;
                EventHandler value2 = (EventHandler)Delegate.Combine(eventHandler2, value);
                eventHandler = Interlocked.CompareExchange(ref _protocolChanged, value2, eventHandler2);
            }
            while (eventHandler != eventHandler2);
        }

        /// <summary>
        /// Uses the same retry loop. Delegate.Remove returns the list unchanged when the handler is
        /// absent, and null after the last one is removed, which turns the ?.Invoke calls into
        /// no-ops.
        /// </summary>
        public void RemoveProtocolChangedHandler(EventHandler value)
        {
            EventHandler eventHandler = _protocolChanged;
            EventHandler eventHandler2;
            do
            {
                eventHandler2 = eventHandler;
                EventHandler value2 = (EventHandler)Delegate.Remove(eventHandler2, value);
                eventHandler = Interlocked.CompareExchange(ref _protocolChanged, value2, eventHandler2);
            }
            while (eventHandler != eventHandler2);
        }

        /// <summary>
        /// Adds to _dnsLeakFixChanged, which is raised only when ApplyServerProfile or
        /// UpdateSettings actually changes the DNS leak fix state. It uses the same
        /// compare-and-swap loop.
        /// </summary>
        public void SubscribeProfileChanged(EventHandler value)
        {
            EventHandler eventHandler = _dnsLeakFixChanged;
            EventHandler eventHandler2;
            do
            {
                eventHandler2 = eventHandler;
                EventHandler value2 = (EventHandler)Delegate.Combine(eventHandler2, value);
                eventHandler = Interlocked.CompareExchange(ref _dnsLeakFixChanged, value2, eventHandler2);
            }
            while (eventHandler != eventHandler2);
        }

        /// <summary>
        /// Removes from _dnsLeakFixChanged with the same retry loop.
        /// </summary>
        public void UnsubscribeProfileChanged(EventHandler value)
        {
            EventHandler eventHandler = _dnsLeakFixChanged;
            EventHandler eventHandler2;
            do
            {
                eventHandler2 = eventHandler;
                EventHandler value2 = (EventHandler)Delegate.Remove(eventHandler2, value);
                eventHandler = Interlocked.CompareExchange(ref _dnsLeakFixChanged, value2, eventHandler2);
            }
            while (eventHandler != eventHandler2);
        }

        /// <summary>
        /// Every dependency except the session manager, cache and Wi-Fi scanner defaults to null.
        /// Methods that call the VPN controller, trusted wired networks, reporter or UI callbacks
        /// need those supplied here.
        /// </summary>
        public SettingsManager(KZNEPAwK5PmAWIQLuyX6.SessionManager storageManager,
            CacheService serviceCacheService, IWifiScannerSvc wifiScanner, KY1VPxwmYhoJbsBIv52T.VpnController vpnSvcService = null,
            iyRugHwG3clsRoxkYVDo.ProfileSession trustedWiredNetworks = null, 
            DorlaTor.Telemetry.GrpcEventReporter analyticsLogger = null,
            DorlaTor.Core.Ipc.Client.CallbackHolder<ISvcToUiCallbacks> callbacks = null)
        {
            _saveLock = new object();
            _importLock = new object();
            _settingsDirectory = string.Empty;

            _vpnController = vpnSvcService;
            _trustedWiredNetworks = trustedWiredNetworks;
            _wifiScanner = wifiScanner;
            _eventReporter = analyticsLogger;
            _sessionManager = storageManager;
            _cacheService = serviceCacheService;
            // Passes a SessionRefreshedHandler wrapping OnTokensRefreshed to MwxwDn7BFcB on the
            // session manager.
            _sessionManager.MwxwDn7BFcB(new KZNEPAwK5PmAWIQLuyX6.SessionManager.SessionRefreshedHandler(OnTokensRefreshed));
            this._uiCallbacks = callbacks;
        }

        /// <summary>
        /// Creates only the locks and an empty directory. Every injected dependency stays null, so
        /// methods that call the controller, session manager or cache fail on an instance built
        /// this way.
        /// </summary>
        public SettingsManager()
        {
            _saveLock = new object();
            _importLock = new object();
            _settingsDirectory = string.Empty;
        }



        // Check weather connection required or not.
        public bool ValidateChange(bool onLaunch)
        {
            // The null checks come first because the flags below are read through .Value and
            // casts, which need all five settings present.
            UserProfile currentUserProfile = GetProfile();
            // return if the member variables are not set yet, this means settings file isn't initialized yet
            if (currentUserProfile == null || currentUserProfile.ConnectOnLaunch == null ||
                currentUserProfile.AlwaysOnEnabled == null || currentUserProfile.AutoWifiSecurity == null ||
                currentUserProfile.TrustedWiredNetworksEnabled == null || currentUserProfile.AutomaticUpdates == null)
            {
                Log.Info("Profile not initialized yet, IsConnectRequired=false");
                return false;
            }

            // This is the result of NetworkChecker.Iinwn1UPHpN for the scanner. Combined with
            // AutoWifiSecurity, it can require a connection even when ConnectOnLaunch and
            // AlwaysOnEnabled are both off.
            bool isCurrentWifiConnectedAndInsecured = E3EOAIwnVToFS3ellaxg.NetworkChecker.Iinwn1UPHpN(_wifiScanner);
            bool autoWifiSecurityEnabledButUntrustedAndVpnWasConnected =
                (bool)currentUserProfile.AutoWifiSecurity && isCurrentWifiConnectedAndInsecured;

            // ConnectOnLaunch counts only when onLaunch is true, while AlwaysOnEnabled counts on
            // every call. Example: onLaunch false, ConnectOnLaunch true, AlwaysOnEnabled false and
            // a false Wi-Fi term give false.
            bool connectRequiredByFlags = (onLaunch && currentUserProfile.ConnectOnLaunch.Value ||
                                           currentUserProfile.AlwaysOnEnabled.Value) ||
                                          autoWifiSecurityEnabledButUntrustedAndVpnWasConnected;

            bool forcedUpgrageRequired =
                currentUserProfile.ForcedUpgrageRequired(WebApi.AppConfig);
            // A required forced upgrade blocks the connection only when AutomaticUpdates is false.
            // Example: upgrade required with AutomaticUpdates true leaves this false.
            bool blockConnectDueToForcedUpgrade = forcedUpgrageRequired &&
                                                  currentUserProfile.AutomaticUpdates.Value == false;

            // With TrustedWiredNetworksEnabled false, short-circuit skips the wired check. With it
            // true, a connection is required only when i3swGh1WSu3() returns false. Example: flags
            // true, no block, wired enabled and i3swGh1WSu3() true give false.
            bool IsConnectRequired = connectRequiredByFlags && !blockConnectDueToForcedUpgrade &&
                                      (!(bool)currentUserProfile.TrustedWiredNetworksEnabled ||
                                       !_trustedWiredNetworks.i3swGh1WSu3());

            // Logs every input of the decision. This calls i3swGh1WSu3() again even when the
            // expression above skipped it.
            Log.Info($"IsConnectRequired: {IsConnectRequired};\r\n" +
                             $"isCurrentWifiConnectedAndInsecured: {isCurrentWifiConnectedAndInsecured};\r\n" +
                             $"CurrentUserProfile.AutoWifiSecurity: {currentUserProfile.AutoWifiSecurity};\r\n" +
                             $"onLaunch: {onLaunch};\r\n" +
                             $"CurrentUserProfile.ConnectOnLaunch.Value: {currentUserProfile.ConnectOnLaunch.Value};\r\n" +
                             $"CurrentUserProfile.AlwaysOnEnabled.Value: {currentUserProfile.AlwaysOnEnabled.Value};\r\n" +
                             $"autoWifiSecurityEnabledButUntrustedAndVpnWasConnected: {autoWifiSecurityEnabledButUntrustedAndVpnWasConnected};\r\n" +
                             $"connectRequiredByFlags: {connectRequiredByFlags};\r\n" +
                             $"forcedUpgrageRequired: {forcedUpgrageRequired};\r\n" +
                             $"blockConnectDueToForcedUpgrade: {blockConnectDueToForcedUpgrade};\r\n" +
                             $"CurrentUserProfile.AutomaticUpdates.Value: {currentUserProfile.AutomaticUpdates.Value};\r\n" +
                             $"CurrentUserProfile.TrustedWiredNetworksEnabled: {currentUserProfile.TrustedWiredNetworksEnabled};\r\n" +
                             $"_trustedWiredNetworks.ConnectedToTrustedNetwork: {_trustedWiredNetworks.i3swGh1WSu3()};");

            return IsConnectRequired;
        }

        /// <summary>
        /// Loads the application settings.
        /// </summary>
        internal bool LoadSettings(
            SettingsStorage.SettingsStore settingsStore)
        {
            // Binds the storage and sid that LoadProfile and SaveSettings2 use later. The explicit
            // cast throws InvalidCastException if the store returns any other storage type.
            _profileStorage = (FileStorage<UserProfile>)settingsStore.GetStorage<UserProfile>();
            _sid = settingsStore.Sid();

            Log.Info(@"Loading user profile from: " + _profileStorage.OutputFilePath);

            if (!File.Exists(_profileStorage.OutputFilePath))
            {
                // This is the only false return, and no profile is set on this path.
                if (GetSettingsDirectory() == null)
                {
                    Log.Info("User profile is missing, cannot create new at this moment");
                    return false;
                }

                // The legacy file is looked for under the directory set through
                // SetSettingsDirectory, not next to the new profile file.
                string oldSettingsXmlPath = Path.Combine(GetSettingsDirectory(), DorlaTorProcess.GetSettingsXmlFileName());
                Log.Info(@"Missing user profile, trying to import settings from " +
                                 oldSettingsXmlPath + @"...");
                // we don't want a reboot kind of situation to make a mess out of the settings, so let's
                // lock the settings file import procedure
                lock (_importLock)
                {
                    // we have a non-converted settings.xml, let's convert it
                    if (File.Exists(oldSettingsXmlPath))
                    {
                        // ImportLegacySettings already saves the imported profile to the sid's
                        // storage. The later SaveSettings2 saves it again, adding the sync stamp,
                        // the cache entry and the registry value.
                        SetProfile(ImportLegacySettings(settingsStore.Sid(), oldSettingsXmlPath));
                        // Seeds LatestAttemptedNetworkId from the first entry of LastLocations. It
                        // falls back to LastUsedNetworkId when that entry is null or the list is
                        // empty.
                        settingsStore.Save2(new ADl501wvUF2Yct3MVlVK.ServiceStateTypes.VpnSvcState
                        {
                            LatestAttemptedNetworkId = GetProfile().LastLocations.FirstOrDefault() ?? GetProfile().LastUsedNetworkId
                        });
                        SaveSettings2(false, false);
                        try
                        {
                            // If the individual setting file is tenant specific, remove it
                            if (!string.IsNullOrEmpty(GetProfile().TenantId))
                            {
                                // Tenant files move from the tenant folder under the old settings
                                // directory to the tenant folder under the sid's directory.
                                // CreateDirectory does nothing if the target already exists.
                                var oldSettingsDir = Path.Combine(GetSettingsDirectory(), GetProfile().TenantId);
                                var newSettingsDir = Path.Combine(DorlaTorProcess.GetSettingsDirectory(settingsStore.Sid()),
                                    GetProfile().TenantId);
                                Directory.CreateDirectory(newSettingsDir);
                                if (Directory.Exists(oldSettingsDir))
                                {
                                    foreach (var file in Directory.GetFiles(oldSettingsDir))
                                    {
                                        Log.Debug(@"... copying " + file + @" to " +
                                                          newSettingsDir);
                                        // Overwrite is true, so a file of the same name already in
                                        // the new folder is replaced by the legacy copy.
                                        File.Copy(file,
                                            Path.Combine(newSettingsDir, Path.GetFileName(file)),
                                            true);
                                    }
                                }
                                // Recursively removes the old tenant folder after its files are
                                // copied.
                                Directory.Delete(oldSettingsDir, true);
                            }
                            // Deleting settings.xml means the next LoadSettings will not find it
                            // to import.
                            File.Delete(oldSettingsXmlPath);
                        }
                        catch (Exception e)
                        {
                            // A failure while moving files or deleting settings.xml is only
                            // logged. The imported profile is already saved, so true is still
                            // returned.
                            Log.Error(e, @"Error importing previous settings");
                        }
                        return true;
                    }
                }
            }
            // Also reached when no profile file exists and no settings.xml is found. In that case
            // the storage's Load supplies a default profile.
            SetProfile(LoadProfile());
            return true;
        }

        /// <summary>
        /// An unreadable or corrupt file is logged and thrown on, so no default profile stands in
        /// for the file on disk and a later save cannot overwrite it.
        /// </summary>
        private UserProfile LoadProfile()
        {
            try
            {
                return _profileStorage.Load();
            }
            catch (Exception e)
            {
                Log.Warn(e, @"Error deserializing settings");
                throw;
            }
        }

        /// <summary>
        /// A null result from the legacy loader becomes a default profile, which is saved for the
        /// sid. If loading or saving throws, a fresh default profile is returned unsaved, and the
        /// caller's later SaveSettings2 writes those defaults.
        /// </summary>
        public UserProfile ImportLegacySettings(string sid, string oldsettingsFilepath)
        {
            try
            {
                var up = LegacyUserProfileLoader.Load(oldsettingsFilepath) ?? new UserProfile();
                FileStorage<UserProfile>.ForSid(sid).Save(up);
                return up;
            }
            catch (Exception e)
            {
                Log.Error(e, @"Error importing old settings");
                return new UserProfile();
            }
        }

        public void SaveSettings2(bool notifyUi = false, bool syncedWithSdpc = false)
        {
            // Holding _saveLock for the whole write and notice keeps saves from
            // ApplyServerProfile, UpdateSettings and OnTokensRefreshed from interleaving.
            lock (_saveLock)
            {
                Log.Debug(
                    $"SaveSettings({syncedWithSdpc}, {GetProfile()}) => {_profileStorage}");
                try
                {
                    // The stamp is set before writing, so each stored profile carries its save
                    // time. ApplyServerProfile compares incoming profiles against this value.
                    GetProfile().LastSyncedDateTimeUtc = DateTime.UtcNow;
                    SetSettingsDirty(IsSettingsDirty() || syncedWithSdpc);
                    // Writes run in order: file, then cache under _sid, then the registry
                    // AutomaticUpdates value. A throw skips the later steps and the UI notice, but
                    // the stamp and dirty flag set above stay changed.
                    _profileStorage.Save(GetProfile());
                    _cacheService.SaveUserConfigCacheData(_sid, GetProfile());
                    RegistryManager.SetValue("SOFTWARE\\" + DorlaTorProcess.ProductName,
                        Constants.AutomaticUpdatesRegVal, GetProfile().AutomaticUpdates);
                }
                catch (Exception e)
                {
                    Log.Warn(e, @"Failed to save profile settings.");
                    return;
                }

                // Reached only after every write succeeded. If no user profile callback is set,
                // nobody is told.
                if (notifyUi)
                {
                    // notify all UI process
                    GetUserProfileCallback()?.OnUserProfileChanged(new OnUserProfileChangedArgs
                    {
                        userProfile = GetProfile(),
                        syncedWithSdpc = syncedWithSdpc
                    });
                }
            }

        }


        /// <summary>
        /// Accepts the incoming profile only when its sync stamp is not older than the current one.
        /// </summary>
        public void ApplyServerProfile(UserProfile a)
        {
            lock (_saveLock)
            {
                Log.Debug(
                    $"{GetProfile().LastSyncedDateTimeUtc} ?=? {a.LastSyncedDateTimeUtc}");
                // Equal stamps also count as newer. Example: current 10:00 and incoming 10:00
                // applies it; incoming 09:59 keeps the current profile, but the service updates
                // after the lock still run.
                if (GetProfile().LastSyncedDateTimeUtc <= a.LastSyncedDateTimeUtc)
                {
                    // Differences are reported before SetProfile, while GetProfile still returns
                    // the old profile to compare against.
                    ReportSettingsChanges(a);
                    Log.Debug(
                        $"{GetProfile().ProtocolType} ?!= {a.ProtocolType}");
                    // notify UI if ProtocolType changed
                    if (a.ProtocolType != GetProfile().ProtocolType)
                    {
                        Log.Info(
                            $"Protocol changed: {GetProfile().ProtocolType} -> {a.ProtocolType}");
                        // The event fires before the profile is swapped, so handlers that read
                        // GetProfile still see the old protocol.
                        _protocolChanged?.Invoke(this, EventArgs.Empty);
                    }
                    SetProfile(a);
                    // SaveSettings2 takes _saveLock again; Monitor locks are re-entrant on the
                    // same thread, so this does not block. The save also replaces the incoming
                    // stamp with the current time.
                    SaveSettings2(true);
                }
            }

            // These lines run outside the lock whether or not the incoming profile was accepted.
            // They push the current profile's trusted SSIDs, always-on, trusted Wi-Fi and
            // automatic Wi-Fi security state to the service.
            SetTrustedSsids(GetProfile().TrustedWifiNetworks?.ToArray());
            _vpnController.EnableAlwaysOn((bool)GetProfile().AlwaysOnEnabled);
            SetTrustedWifiEnabled((bool)GetProfile().TrustedWifi);

            EnableAutoWifiSecurity((bool)GetProfile().AutoWifiSecurity);
            // The live state is compared with the current profile, and the current profile's
            // value is applied.
            if (_vpnController.IsDnsLeakFixEnabled().GetAwaiter().GetResult() != (bool)GetProfile().DnsLeakFix)
            {
                _vpnController.EnableDnsLeakFix((bool)GetProfile().DnsLeakFix);
                // Subscribers are told only when the live state actually differed from the
                // profile.
                _dnsLeakFixChanged?.Invoke(this, EventArgs.Empty);
            }

            // When the profile was swapped above, GetProfile() is a, so this check and the ones
            // below act only when a was rejected as older. In that case they apply a's values to
            // the service without storing them.
            if ((bool)GetProfile().TrustedWifi != (bool)a.TrustedWifi)
            {
                SetTrustedWifiEnabled((bool)a.TrustedWifi);
            }

            if ((bool)GetProfile().AutoWifiSecurity != (bool)a.AutoWifiSecurity)
            {
                EnableAutoWifiSecurity((bool)a.AutoWifiSecurity);
            }

            // Kill switch values are pushed only on Windows 7 or higher and when
            // GetKillSwitchSettings returns non-null.
            if (WinVersions.IsWin7OrHigher && _vpnController.GetKillSwitchSettings() != null)
            {
                if ((bool)GetProfile().KillSwitch != (bool)a.KillSwitch)
                {
                    SetKillSwitch((bool)a.KillSwitch);
                }

                if ((bool)GetProfile().AllowLocalPrinterConnections != (bool)a.AllowLocalPrinterConnections)
                {
                    // Passes both values. SetKillSwitch writes to the controller only when one of
                    // them differs from its current settings.
                    SetKillSwitch((bool)a.KillSwitch, (bool)a.AllowLocalPrinterConnections);
                }
            }

        }

        private void EnableAutoWifiSecurity(bool value)
        {
            // Forwards to the controller without checking the current state. The UpdateSettings
            // callback does its own check first.
            _vpnController.EnableAutoWifiSecurity(value);
        }

        private void SetTrustedWifiEnabled(bool value)
        {
            // Sets the service-wide flag first, then tells the UI if a callback is connected.
            ServiceSettings.Instance.TrustedSsidsEnabled = value;
            GetUiCallback()?.OnTrustedWifiNetworksEnabled(value);
        }

        /// <summary>
        /// Each setting that differs sends one event through zebwkLG7llB, with a category and an
        /// enable or disable string chosen by the incoming value. Example: current AutoStart false
        /// and incoming true sends the enable_auto_launch string under General Settings.
        /// </summary>
        private void ReportSettingsChanges(UserProfile a)
        {
            if (GetProfile().StartMinimized != a.StartMinimized)
            {
                _eventReporter.zebwkLG7llB(
                    ReportingEvent.BuildSettingsEvent("General Settings",
                        a.StartMinimized
                            ? "settings|general|enable_start_minimized"
                            : "settings|general|disable_start_minimized"));
            }


            if ((bool)GetProfile().AlwaysOnEnabled != (bool)a.AlwaysOnEnabled)
            {
                _eventReporter.zebwkLG7llB(
                    ReportingEvent.BuildSettingsEvent("Network Settings",
                        (bool)a.AlwaysOnEnabled
                            ? "settings|network|enable_always_on"
                            : "settings|network|disable_always_on"));
            }

            if ((bool)GetProfile().AutoStart != (bool)a.AutoStart)
            {
                _eventReporter.zebwkLG7llB(
                    ReportingEvent.BuildSettingsEvent("General Settings",
                        (bool)a.AutoStart
                            ? "settings|general|enable_auto_launch"
                            : "settings|general|disable_auto_launch"));
            }

            if ((bool)GetProfile().ConnectOnLaunch != (bool)a.ConnectOnLaunch)
            {
                _eventReporter.zebwkLG7llB(
                    ReportingEvent.BuildSettingsEvent("General Settings",
                        (bool)a.ConnectOnLaunch
                            ? "settings|general|enable_connect_on_launch"
                            : "settings|general|disable_connect_on_launch"));
            }

            if ((bool)GetProfile().NotifyOnConAndDiscon != (bool)a.NotifyOnConAndDiscon)
            {
                _eventReporter.zebwkLG7llB(
                    ReportingEvent.BuildSettingsEvent("General Settings",
                        (bool)a.NotifyOnConAndDiscon
                            ? "settings|general|enable_notifications"
                            : "settings|general|disable_notifications"));
            }

            if ((bool)GetProfile().SendCrashReports != (bool)a.SendCrashReports)
            {
                _eventReporter.zebwkLG7llB(
                    ReportingEvent.BuildSettingsEvent("General Settings",
                        (bool)a.SendCrashReports
                            ? "settings|general|enable_send_crash_report"
                            : "settings|general|disable_send_crash_report"));
            }

            if ((bool)GetProfile().AutomaticUpdates != (bool)a.AutomaticUpdates)
            {
                _eventReporter.zebwkLG7llB(
                    ReportingEvent.BuildSettingsEvent("General Settings",
                        (bool)a.AutomaticUpdates
                            ? "settings|general|enable_automatic_updates"
                            : "settings|general|disable_automatic_updates"));
            }
            if ((bool)GetProfile().AutoWifiSecurity != (bool)a.AutoWifiSecurity)
            {
                _eventReporter.zebwkLG7llB(
                    ReportingEvent.BuildSettingsEvent("Network Settings",
                        (bool)a.AutoWifiSecurity
                            ? "settings|network|enable_wifi_security"
                            : "settings|network|disable_wifi_security"));
            }
            if ((bool)GetProfile().TrustedWifi != (bool)a.TrustedWifi)
            {
                _eventReporter.zebwkLG7llB(
                    ReportingEvent.BuildSettingsEvent("Network Settings",
                        (bool)a.TrustedWifi
                            ? "settings|network|enable_trusted_networks"
                            : "settings|network|disable_trusted_networks"));
            }
        }


        /// <summary>
        /// Update current settings using input from Service Synchronization
        /// </summary>
        public void UpdateSettings(DorlaTor.Core.WebApiForSmb.AppSync.AppSettings settings)
        {
            // Applies the merged Windows settings through the private overload, then saves with
            // notifyUi and syncedWithSdpc both true. That save also marks the settings dirty.
            var mergedWinPlatformSettings = settings.GetMergedWinPlatformSettings();
            UpdateSettings(mergedWinPlatformSettings);
            // The trace text is built lazily and passed through RemoveSensitiveData before it is
            // written.
            Log.Trace(() =>
                "Platform settings changed : " + LogDataSecurity.RemoveSensitiveData(JsonConvert.SerializeObject(GetProfile())));
            SaveSettings2(true, true);
        }

        /// <summary>
        /// Update current settings using input from Service Synchronization
        /// </summary>
        private void UpdateSettings(PlatformSettings newWinSettings)
        {
            // The incoming protocol is wrapped with EnforceClientValue true, and
            // ConvertToPortocolType turns a missing or unknown name into WireGuard. The callback
            // is empty, so _protocolChanged is not raised from here.
            GetProfile().DefaultProtocol = SettingsMerger.MergeSetting(GetProfile().DefaultProtocol,
                new PlatformSetting<ProtocolType>
                {
                    EnforceClientValue = true,
                    Value = ConvertToPortocolType(newWinSettings.DefaultProtocol.Value)
                }, val => { /* update event is sent in case of manual protocol change only*/ });

            // The ?. skips EnsureEnforced when the server sent no ForcedUpdate.
            newWinSettings.ForcedUpdate?.EnsureEnforced();
            GetProfile().ForcedUpdate = SettingsMerger.MergeSetting(GetProfile().ForcedUpdate,
                newWinSettings.ForcedUpdate,
                newVal => { });


            // MergeSetting hands its callback the merged value. This callback switches always-on
            // in the controller and the autorun entry together.
            GetProfile().AlwaysOnEnabled = SettingsMerger.MergeSetting(GetProfile().AlwaysOnEnabled,
                newWinSettings.AlwaysOn, newVal =>
                {
                    _vpnController.EnableAlwaysOn(newVal.Value);
                    Autorun.Instance.Enable(newVal.Value, AutorunReason.ChangedInSettings);
                });
            GetProfile().DisableSignOut = SettingsMerger.MergeSetting(GetProfile().DisableSignOut,
                newWinSettings.DisableSignOut, newVal => { });
            GetProfile().AutoWifiSecurity = SettingsMerger.MergeSetting(GetProfile().AutoWifiSecurity,
                newWinSettings.AutomaticWiFiSecurity, newVal =>
                {
                    // Skips the controller call when ServiceSettings already reports the requested
                    // state.
                    if (IsAutoWifiSecurityEnabled() == newVal.Value)
                    {
                        return;
                    }

                    EnableAutoWifiSecurity(newVal.Value);
                });
            GetProfile().KillSwitch = SettingsMerger.MergeSetting(GetProfile().KillSwitch,
                newWinSettings.KillSwitch, newVal => { SetKillSwitch(newVal.Value); });

            GetProfile().DnsLeakFix = SettingsMerger.MergeSetting(GetProfile().DnsLeakFix,
                newWinSettings.DnsLeakStub,
                newVal =>
                {
                    // Waits synchronously for the controller's live state, and changes it and
                    // raises _dnsLeakFixChanged only on a real difference.
                    bool currentSetting = _vpnController.IsDnsLeakFixEnabled().GetAwaiter().GetResult();
                    if (newVal.Value != currentSetting)
                    {
                        _vpnController.EnableDnsLeakFix(newVal.Value);
                        _dnsLeakFixChanged?.Invoke(this, EventArgs.Empty);
                    }
                });
            GetProfile().SendCrashReports = SettingsMerger.MergeSetting(GetProfile().SendCrashReports,
                newWinSettings.CrashReports, newVal => { });


            // TrustedWiFiNetworksLocked and TrustedWifiNetworks MUST be 
            // initialized before TrustedWifi since the event handler for TrustedWifi 
            // uses value of TrustedWifiNetworks
            PlatformSetting<bool> temp = new PlatformSetting<bool>()
            {
                EnforceClientValue = newWinSettings.TrustedSSIDs.EnforceClientValue
            };
            // temp carries only the enforcement flag of TrustedSSIDs. Its callback copies that
            // flag into TrustedWiFiNetworksLocked.Enforced, creating the setting first if it is
            // missing.
            GetProfile().TrustedWiFiNetworksLocked = SettingsMerger.MergeSetting(
                GetProfile().TrustedWiFiNetworksLocked, temp,
                newVal =>
                {
                    if (GetProfile().TrustedWiFiNetworksLocked == null)
                    {
                        GetProfile().TrustedWiFiNetworksLocked = new UserProfileSetting<bool>();
                    }

                    GetProfile().TrustedWiFiNetworksLocked.Enforced = newVal.EnforceClientValue;
                });

            // The current trusted list is the base for the SSID merge, or an empty array when
            // TrustedWifi is off or unset. The merge result is not kept, so the profile changes
            // only inside the callback below.
            UserProfileSetting<string[]> temp2 = new UserProfileSetting<string[]>()
            {
                Value = GetProfile().TrustedWifi != null && (bool)GetProfile().TrustedWifi
                    ? GetProfile().TrustedWifiNetworks.ToArray()
                    : new string[0]
            };

            // update 'enforced trusted ssids list'
            SetEnforcedTrustedSsids(null);

            // The enforced list is cleared just above and set again in the callback only when
            // TrustedSSIDs is enforced, so a server that stops enforcing leaves it null.
            SettingsMerger.MergeSetting(temp2, newWinSettings.TrustedSSIDs,
                newVal =>
                {
                    // When the list is enforced, TrustedWifi follows whether it is non-empty, and
                    // the list replaces the profile's. Example: an enforced list with one SSID
                    // sets TrustedWifi true, and an enforced empty list sets it false.
                    if (newVal.EnforceClientValue)
                    {
                        if (GetProfile().TrustedWifi == null)
                        {
                            GetProfile().TrustedWifi =
                                new UserProfileSetting<bool> { Enforced = true, Value = newVal.Value.Length > 0 };
                        }
                        else
                        {
                            GetProfile().TrustedWifi.Value = newVal.Value.Length > 0;
                        }

                        GetProfile().TrustedWifiNetworks = newVal.Value.ToList();
                    }

                    // update 'enforced trusted ssids list'
                    SetEnforcedTrustedSsids(newVal.EnforceClientValue ? newVal.Value : null);

                    // Value?.Length > 0 is false for a null list, so trusted Wi-Fi is switched off
                    // in that case.
                    SetTrustedWifiEnabled(newVal.Value?.Length > 0);
                });

            newWinSettings.TrustedWiredNetworks?.EnsureEnforced();
            // As with the SSIDs, the merge result is discarded. The profile's wired list is
            // replaced only inside the callback, and only when the value is enforced.
            SettingsMerger.MergeSetting((UserProfileSetting<TrustedWiredNetworkSetting[]>)GetProfile().TrustedWiredNetworks?.ToArray(),
                newWinSettings.TrustedWiredNetworks, newVal =>
                {
                    if (newVal.EnforceClientValue)
                    {
                        GetProfile().TrustedWiredNetworks =
                            newVal.Value?.ToList();
                    }

                    // The assignment expression stores the list in ServiceSettings and passes the
                    // same value to aQfwGn7C0YM.
                    _trustedWiredNetworks.aQfwGn7C0YM(ServiceSettings.Instance.TrustedWiredNetworks = newVal.Value);
                });
            GetProfile().TrustedWiredNetworksEnabled = SettingsMerger.MergeSetting(
                GetProfile().TrustedWiredNetworksEnabled,
                newWinSettings.TrustedWiredNetworksEnabled,
                newVal =>
                {
                    // Same pattern: the value is stored in
                    // ServiceSettings.Instance.TrustedWiredNetworksEnabled and passed to
                    // wslwGmiy4qt.
                    _trustedWiredNetworks.wslwGmiy4qt(ServiceSettings.Instance.TrustedWiredNetworksEnabled = newVal.Value);
                });

            // These merges only change the stored profile. The save in the public UpdateSettings
            // writes them out.
            GetProfile().AutomaticUpdates = SettingsMerger.MergeSetting(GetProfile().AutomaticUpdates,
                newWinSettings.AutomaticUpdates, newVal => { });
            GetProfile().NotifyOnConAndDiscon = SettingsMerger.MergeSetting(GetProfile().NotifyOnConAndDiscon,
                newWinSettings.NotifyConnectDisconnect, newVal => { });
            GetProfile().NotifyOnReconnect = SettingsMerger.MergeSetting(GetProfile().NotifyOnReconnect,
                newWinSettings.NotifyReconnect, newVal => { });
            GetProfile().ConnectOnLaunch = SettingsMerger.MergeSetting(GetProfile().ConnectOnLaunch,
                newWinSettings.ConnectOnLaunch, newVal => { });
            GetProfile().SendCrashReports = SettingsMerger.MergeSetting(GetProfile().SendCrashReports,
                newWinSettings.CrashReports, newVal => { });
        }


        // Public and internal methods

        public void SetKillSwitch(bool b, bool? c = null)
        {
            // Waits synchronously on the controller. A null settings object leaves everything
            // unchanged.
            var ksSettings = _vpnController.GetKillSwitchSettings().GetAwaiter().GetResult();
            if (ksSettings != null)
            {
                bool updateRequired = false;
                // An unset flag counts as false, so asking for false on an unset switch writes
                // nothing. Example: IsKillSwitchEnabled null with b true sets it and marks an
                // update.
                if (b != ksSettings.IsKillSwitchEnabled.GetValueOrDefault(false))
                {
                    ksSettings.IsKillSwitchEnabled = b;
                    updateRequired = true;
                }

                // A null c leaves the printer setting untouched; a given value is written only if
                // it differs.
                if (c != null)
                {
                    if (c.Value != ksSettings.IsLocalPrinterConnectionAllowed.GetValueOrDefault(false))
                    {
                        ksSettings.IsLocalPrinterConnectionAllowed = c;
                        updateRequired = true;
                    }
                }

                // One controller call covers both changes, and none happens when both already
                // match.
                if (updateRequired)
                {
                    _vpnController.SetKillSwitchSettings(ksSettings);
                }
            }
        }

        /// <summary>
        /// Store the new session token from synchronization
        /// </summary>
        /// <param name="sender">SdpcRestClient class instance</param>
        /// <param name="oldSession">The old session that was instaled before</param>
        /// <param name="newSession">The new session to be used by this client</param>
        private void OnTokensRefreshed(object sender, Session oldSession, Session newSession)
        {
            try
            {
                // The session is kept only in protected form on the current profile, and saved
                // without a UI notice. With no profile loaded yet it is not stored here.
                if (newSession != null)
                {
                    string protectedSession = StringProtection.Protect(newSession.ToString());

                    if (GetProfile() != null)
                    {
                        Log.Info("onTokesnRefreshed: changing the user-profile session object.");
                        GetProfile().ProtectedSdpSession = protectedSession;
                        SaveSettings2(false);
                    }
                    else
                    {
                        Log.Warn("onTokensRefreshed: CurrentUserProfile is null.");
                    }
                }
                else
                {
                    Log.Warn("onTokensRefreshed: newSession is null.");
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, so no exception leaves this handler.
                Log.Error(ex, "Failed to process new session object");
            }
        }

        public void SetSessionToken(string comp)
        {
            // Passes the string unchanged to RJ3wDNrDYKi on the session manager.
            _sessionManager.RJ3wDNrDYKi(comp);
        }

        private static ProtocolType ConvertToPortocolType(string a)
        {
            // Matching ignores case. Example: OpenVPN lowers to openvpn and gives
            // ProtocolType.OpenVPN, while null makes the switch value null and falls to the
            // WireGuard default.
            switch (a?.ToLowerInvariant())
            {
                case "wireguard":
                    return ProtocolType.WireGuard;
                case "openvpn":
                    return ProtocolType.OpenVPN;
                default:
                    return ProtocolType.WireGuard; // default.
            }
        }

        /// <summary>
        /// These static helpers read and write the process-wide ServiceSettings.Instance, so every
        /// SettingsManager shares their values.
        /// </summary>
        internal static void SetTrustedSsids(string[] value)
        {
            ServiceSettings.Instance.TrustedSsids = value;
        }

        internal static bool IsAutoWifiSecurityEnabled()
        {
            return ServiceSettings.Instance.AutoWifiSecurityEnabled;
        }

        internal static void SetEnforcedTrustedSsids(string[] value)
        {
            ServiceSettings.Instance.EnforcedTrustedSsids = value;
        }
    }
}
