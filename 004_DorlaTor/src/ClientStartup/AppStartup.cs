/*
 * Holds the client's shared startup state: page view models, the user profile and user state,
 * gateway details, session and sign-in flags, and two wait handles. The constructor loads the
 * saved profile and a small context record, works out first-run and upgrade flags from them, and
 * saves the record back with the current app version so the next launch compares against it.
 * GetStartPageUri reads those flags to choose the first page. Most other members are plain get/set
 * pairs.
 */
using NLog;
using DorlaTor.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace ClientStartup
{
    public class AppStartup
    {
        private static readonly Logger Log;
        /// <summary>
        /// Reads and writes the AppContextInfo record in the app data directory. The constructor
        /// loads it once through LoadSettingsOrLegacy and saves it once at its end.
        /// </summary>
        private readonly DorlaTor.Core.Storage.FileStorage<AppContextInfo> contextStorage;
        private bool isSwgEnabled;
        private bool versionUpgraded;
        private bool firstRun;
        private bool pendingFlagOne;
        private bool pendingFlagTwo;
        private bool dpcCheckPerformedForUser;
        private bool? dpcCheckSucceeded;
        private bool tunnelRequested;
        private CommandLineParsing.LaunchToken connectionStatus;
        private string gatewayLocation;
        private string gatewayIp;
        private Version previousLaunchVersion;
        private DorlaTor.ViewModel.MainPageVm mainPageVm;
        private DorlaTor.ViewModel.LoginPageVm loginPageVm;
        private DorlaTor.ViewModel.SettingsPageVm settingsPageVm;
        private DorlaTor.Core.Ipc.Model.UserProfile userProfile;
        private DorlaTor.Core.Sdp.Models.UserState userState;
        private string currentSession;
        /// <summary>
        /// Starts unset. This class only waits on it in WaitForLoginAllowed; other code gets it
        /// through GetLoginAllowedSignal to set it.
        /// </summary>
        private readonly ManualResetEventSlim loginAllowedSignal;
        /// <summary>
        /// Starts unset. This class never sets or waits on it, and only hands it out through
        /// GetPostLoginSignal.
        /// </summary>
        private readonly ManualResetEventSlim postLoginSignal;
        private bool shellReady;
        private bool navigationLocked;
        private bool isUserSignedIn;
        private readonly List<DorlaTor.Core.Ipc.Model.UserNotification> userNotifications;

        public bool GetVersionUpgraded() => versionUpgraded;

        public void SetVersionUpgraded(bool value) => versionUpgraded = value;

        public bool GetFirstRun() => firstRun;

        public void SetFirstRun(bool value) => firstRun = value;

        public bool GetPendingFlagOne() => pendingFlagOne;

        public void SetPendingFlagOne(bool value) => pendingFlagOne = value;

        public bool GetPendingFlagTwo() => pendingFlagTwo;

        public void SetPendingFlagTwo(bool value) => pendingFlagTwo = value;

        public bool DpcCheckPerformedForUser {
            get {
                return dpcCheckPerformedForUser;
            }
            set { dpcCheckPerformedForUser = value; }
        }

        public bool? DpcCheckSucceeded {
            get {
                return dpcCheckSucceeded;
            }
            set { dpcCheckSucceeded = value; }
        }

        public bool IsSwgEnabled
        {
            get
            {
                return isSwgEnabled;
            }
            set
            {
                // Only a real change is stored and logged, so assigning the same value again
                // writes nothing to the log.
                if (isSwgEnabled != value)
                {
                    isSwgEnabled = value;
                    Log.Info("IsSwgEnabled changed to {0}", isSwgEnabled);
                }
            }
        }

        public bool GetTunnelRequested() => tunnelRequested;

        public void SetTunnelRequested(bool value) => tunnelRequested = value;

        public CommandLineParsing.LaunchToken GetConnectionStatus() => connectionStatus;

        public void SetConnectionStatus(CommandLineParsing.LaunchToken value) => connectionStatus = value;

        /// <summary>
        /// Version.Equals(null) returns false, so a missing previous version counts as a change.
        /// For example, current 3.0 against stored 3.0 gives false, while current 3.0 against null
        /// gives true.
        /// </summary>
        public bool HasVersionChanged() => !DorlaTor.WpfApplication.GetInstance().CurrentAppVersion.Equals(GetPreviousLaunchVersion());

        /// <summary>
        /// User's Gateway location
        /// </summary>
        public string GatewayLocation
        {
            get
            {
                return gatewayLocation;
            }
            set { gatewayLocation = value; }
        }

        /// <summary>
        /// User's Gateway ip.
        /// </summary>
        public string GatewayIp
        {
            get
            {
                return gatewayIp;
            }
            set { gatewayIp = value; }
        }

        private bool IsWelcomeSuppressed()
        {
            try
            {
                // Reads the "nowelcome" value under HKLM\SOFTWARE plus the executable path. A
                // missing value gives the empty default and a missing key gives null, and neither
                // equals "1". A non-string value makes the cast throw, which the catch below turns
                // into false.
                string value = (string)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\" + DorlaTorProcess.ExePath, "nowelcome", string.Empty);
                return "1".Equals(value);
            }
            catch (Exception e)
            {
                Log.Error(e, "Unexpected exception while trying to read nowelcome flag from the registry.");
                return false;
            }
        }

        public Version GetPreviousLaunchVersion() => previousLaunchVersion;

        private void SetPreviousLaunchVersion(Version value) => previousLaunchVersion = value;

        /// <summary>
        /// Uri of the start page: the welcome page on a first run or a new major version, otherwise the workspace selection page.
        /// </summary>
        public Uri GetStartPageUri()
        {
            // Only a major bump shows the welcome page: moving from 2.9 to 3.0 does, 3.0 to 3.5
            // does not. The registry flag overrides both first run and upgrade. A missing previous
            // version counts as an upgrade, as in HasVersionChanged.
            if (!IsWelcomeSuppressed() && (GetFirstRun() || GetPreviousLaunchVersion() == null || DorlaTor.WpfApplication.GetInstance().CurrentAppVersion.Major > GetPreviousLaunchVersion().Major))
            {
                Log.Info<Version, Version>("First run of the new major app version. Previous version: {0}, new version {1}", GetPreviousLaunchVersion(), DorlaTor.WpfApplication.GetInstance().CurrentAppVersion);
                return new Uri("/Views/WelcomePage.xaml", UriKind.Relative);
            }
            // Reached when the registry flag is set, or when this is not a first run and the major
            // version did not rise. A downgrade from 3.x to 2.x also lands here.
            return new Uri("/Views/WorkspaceSelectionPage.xaml", UriKind.Relative);
        }

        /// <summary>
        /// Viewmodel for MainPage.xaml.
        /// </summary>
        public DorlaTor.ViewModel.MainPageVm MainPageVm
        {
            get
            {
                return mainPageVm;
            }
            set { mainPageVm = value; }
        }

        public DorlaTor.ViewModel.LoginPageVm GetLoginPageVm() => loginPageVm;

        internal void SetLoginPageVm(DorlaTor.ViewModel.LoginPageVm value) => loginPageVm = value;

        public DorlaTor.ViewModel.SettingsPageVm GetSettingsPageVm() => settingsPageVm;

        internal void SetSettingsPageVm(DorlaTor.ViewModel.SettingsPageVm value) => settingsPageVm = value;

        public DorlaTor.Core.Ipc.Model.UserProfile GetUserProfile() => userProfile;

        public void SetUserProfile(DorlaTor.Core.Ipc.Model.UserProfile value) => userProfile = value;

        public AppStartup()
        {
            // Must be created before LoadSettingsOrLegacy runs, because two of its three paths
            // load the context record from this storage.
            contextStorage = DorlaTor.Core.Storage.FileStorage<AppStartup.AppContextInfo>.ForDirectory(DorlaTorProcess.GetAppDataDirectory());

            loginAllowedSignal = new ManualResetEventSlim(false);
            postLoginSignal = new ManualResetEventSlim(false);

            userNotifications = new List<DorlaTor.Core.Ipc.Model.UserNotification>();

            // Settings may still be stored in the legacy xml file - migrate if needed
            var (loadedSettings, info) = LoadSettingsOrLegacy();
            // The profile comes from whichever source LoadSettingsOrLegacy found first: the
            // settings cache, the legacy XML file, or a new default profile.
            SetUserProfile(loadedSettings);

            AppContextInfo info1 = info;
            // The flag is cleared in the record and then saved below, so only this launch sees a
            // first run.
            if (info1.IsFirstStart)
            {
                SetFirstRun(true);
                info1.IsFirstStart = false;
            }

            // Must come before HasVersionChanged, which reads previousLaunchVersion.
            SetPreviousLaunchVersion(info1.PreviousLaunchVersion);

            Log.Debug($"WasUpgraded:{HasVersionChanged()} Current: {DorlaTor.WpfApplication.GetInstance().CurrentAppVersion} Previous:{GetPreviousLaunchVersion()}");
            SetVersionUpgraded(HasVersionChanged());
            // Overwritten only after the upgrade flag is computed. For example, with 2.9 stored
            // and 3.0 running, versionUpgraded is true and 3.0 is saved. The next 3.0 launch then
            // finds no change.
            info1.PreviousLaunchVersion = DorlaTor.WpfApplication.GetInstance().CurrentAppVersion;
            contextStorage.Save(info1);
        }

        public DorlaTor.Core.Sdp.Models.UserState GetUserState() => userState;

        public void SetUserState(DorlaTor.Core.Sdp.Models.UserState value) => userState = value;

        public string GetCurrentSession() => currentSession;

        public void SetCurrentSession(string value) => currentSession = value;

        public ManualResetEventSlim GetLoginAllowedSignal() => loginAllowedSignal;

        public ManualResetEventSlim GetPostLoginSignal() => postLoginSignal;

        public bool HasMainPageVm() => MainPageVm != null;

        public bool IsShellReady() => shellReady;

        public void SetShellReady(bool value) => shellReady = value;

        public bool IsNavigationLocked() => navigationLocked;

        public void SetNavigationLocked(bool value) => navigationLocked = value;

        /// <summary>
        /// Flag indicating whether the user is signed in.
        /// </summary>
        public bool IsUserSignedIn
        {
            get
            {
                return isUserSignedIn;
            }
            set { isUserSignedIn = value; }
        }

        public List<DorlaTor.Core.Ipc.Model.UserNotification> GetUserNotifications() => userNotifications;

        public void WaitForLoginAllowed()
        {
            // Waits up to 30 seconds and logs a warning if the signal is still unset. It then
            // waits with no timeout, so it returns only once the signal is set.
            if (!GetLoginAllowedSignal().Wait(30000))
            {
                Log.Warn("Waiting LoginAllowedEvent for more than 30 seconds - suspiciously long ...");
                GetLoginAllowedSignal().Wait();
            }
        }

        private (DorlaTor.Core.Ipc.Model.UserProfile settings, AppContextInfo info) LoadSettingsOrLegacy()
        {
            // When the settings cache file loads, the context record comes from contextStorage,
            // and the legacy XML file is never read.
            if (SettingsCache.SettingsCacheFile.Load() is { } settings)
            {
                return (settings, contextStorage.Load());
            }

            // no settings, try migrating from old XML.
            var legacySettings = DorlaTor.Core.Settings.LegacyUserProfileLoader.Load(Path.Combine(DorlaTorProcess.GetAppDataDirectory(), DorlaTorProcess.GetSettingsXmlFileName()));
            if (legacySettings is not null)
            {
                // On migration the context record is built from the legacy profile's fields rather
                // than loaded from storage. The constructor's save then writes it to
                // contextStorage.
                var info = new AppContextInfo
                {
                    IsFirstStart = legacySettings.IsFirstStart,
                    PreviousLaunchVersion = legacySettings.PreviousLaunchVersion
                };

                return (legacySettings, info);
            }

            // no settings at all
            return (SettingsCache.SettingsCacheFile.CreateDefaultProfile(), contextStorage.Load());
        }

        /// <summary>
        /// Holds what must survive between launches: whether a first start is still pending and
        /// which app version last ran.
        /// </summary>
        private class AppContextInfo
        {
            private bool isFirstStart;
            private Version previousLaunchVersion;

            public bool IsFirstStart
            {
                get
                {
                    return isFirstStart;
                }
                set { isFirstStart = value; }
            }

            public Version PreviousLaunchVersion
            {
                get
                {
                    return previousLaunchVersion;
                }
                set { previousLaunchVersion = value; }
            }

            public AppContextInfo()
            {
                // A record made with this constructor counts as a first start until AppStartup's
                // constructor clears the flag and saves it.
                isFirstStart = true;
            }
        }

        /// <summary>
        /// Gives the class one logger, named after the class, which the property setter and the
        /// instance methods share.
        /// </summary>
        static AppStartup() => Log = NLog.LogManager.GetCurrentClassLogger();
    }
}
