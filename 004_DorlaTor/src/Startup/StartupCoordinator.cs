/*
 * Holds the shared startup state of the WPF app: run and upgrade flags, connection and gateway
 * details, page view models, the user profile and two manual-reset events that other threads wait
 * on. The constructor loads the user profile together with a persisted context record, trying the
 * profile provider first, then a legacy settings XML file, then a default profile. It then records
 * first-run status, keeps the previous launch version, stamps the current version into the record
 * and saves it. GetStartPageUri later reads those values to choose between the welcome page and
 * the workspace selection page.
 */
using Microsoft.Win32;
using NLog;
using DorlaTor;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Sdp.Models;
using DorlaTor.Core.Settings;
using DorlaTor.Core.Storage;
using DorlaTor.ViewModel;
using System;
using System.Collections.Generic;
using System.Threading;
using static DorlaTor.Core.DorlaTorProcess;

namespace Startup
{
    public class StartupCoordinator
    {

        private static readonly Logger Log;
        private readonly FileStorage<AppContextInfo> contextInfoStorage;

        public bool GetUpgradeDetected() { return upgradeDetected; }
        public void SetUpgradeDetected(bool value) { upgradeDetected = value; }

        public bool GetFirstRun() { return firstRun; }
        public void SetFirstRun(bool value) { firstRun = value; }

        private bool upgradeDetected;
        private bool firstRun;

        public bool DpcCheckPerformedForUser { get { return dpcCheckPerformedForUser; } set { dpcCheckPerformedForUser = value; } }
        public bool? DpcCheckSucceeded { get { return dpcCheckSucceeded; } set { dpcCheckSucceeded = value; } }

        private bool dpcCheckPerformedForUser;
        private bool? dpcCheckSucceeded;

        public bool GetIsBlocked() { return isBlocked; }
        public void SetIsBlocked(bool value) { isBlocked = value; }

        public ConnectionStatus GetConnectionStatus() { return connectionStatus; }
        public void SetConnectionStatus(ConnectionStatus value) { connectionStatus = value; }

        /// <summary>
        /// A null previous version counts as changed, because Version.Equals returns false when
        /// given null.
        /// </summary>
        public bool HasVersionChanged() { return !WpfApplication.GetInstance().CurrentAppVersion.Equals(GetPreviousVersion()); }

        public string GatewayLocation { get { return gatewayLocation; } set { gatewayLocation = value; } }
        public string GatewayIp { get { return gatewayIp; } set { gatewayIp = value; } }

        private bool isBlocked;
        private ConnectionStatus connectionStatus;
        private string gatewayLocation;
        private string gatewayIp;

        private bool IsWelcomeSuppressed()
        {
            try
            {
                // Registry.GetValue returns null when the key is missing and the empty-string
                // default when the value is missing, and neither equals "1". A value stored as a
                // non-string type makes the cast throw, which the catch below turns into false.
                string value = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\" + @"SOFTWARE\" + ExePath, "nowelcome", string.Empty);
                return "1".Equals(value);
            }
            catch (Exception e)
            {
                Log.Error(e, "Unexpected exception while trying to read nowelcome flag from the registry.");
                return false;
            }
        }

        private System.Version previousVersion;

        public System.Version GetPreviousVersion() { return previousVersion; }


        private void SetPreviousVersion(System.Version value) { previousVersion = value; }

        public Uri GetStartPageUri()
        {
            if (!IsWelcomeSuppressed())
            {
                // The null check must come before the Major comparison so that
                // GetPreviousVersion().Major is never read on null. For example, previous 2.5 and
                // current 3.0 shows the welcome page, while previous 3.1 and current 3.4 goes to
                // workspace selection.
                if (GetFirstRun() || GetPreviousVersion() == null || (WpfApplication.GetInstance().CurrentAppVersion.Major > GetPreviousVersion().Major))
                {
                    Log.Info("First run of the new major app version. " +
                        "Previous version: {0}, new version {1}",
                        GetPreviousVersion(), WpfApplication.GetInstance().CurrentAppVersion);

                    return new Uri("/Views/WelcomePage.xaml", UriKind.Relative);
                }
            }
            return new Uri("/Views/WorkspaceSelectionPage.xaml", UriKind.Relative);
        }

        public MainPageVm MainPageVm { get; internal set; }

        private LoginPageVm loginPageVm;
        public LoginPageVm GetLoginPageVm() { return loginPageVm; }
        internal void SetLoginPageVm(LoginPageVm value) { loginPageVm = value; }

        private SettingsPageVm settingsPageVm;
        public SettingsPageVm GetSettingsPageVm() { return settingsPageVm; }
        internal void SetSettingsPageVm(SettingsPageVm value) { settingsPageVm = value; }

        private UserProfile userProfile;
        public UserProfile GetUserProfile() { return userProfile; }
        public void SetUserProfile(UserProfile value) { userProfile = value; }

        public StartupCoordinator()
        {
            // The context record is kept in the same app data directory that the legacy settings
            // file is read from.
            contextInfoStorage = FileStorage<AppContextInfo>.ForDirectory(GetAppDataDirectory());
            // Both events start unset, so any waiter blocks until some other code calls Set.
            loginAllowedEvent = new ManualResetEventSlim();
            sessionReadyEvent = new ManualResetEventSlim();
            pendingNotifications = new List<UserNotification>();

            AppContextInfo info;
            UserProfile profile;
            (profile, info) = LoadUserProfileAndContextInfo(); SetUserProfile(profile);
            // A new AppContextInfo defaults IsFirstStart to true, so a record with no saved state
            // is treated as a first start. The flag is cleared here and saved below, so the next
            // launch is not treated as the first run.
            if (info.IsFirstStart)
            {
                SetUpgradeDetected(HasVersionChanged());
                SetFirstRun(true);
                info.IsFirstStart = false;
            }

            // The old version has to be captured before it is overwritten with the current one.
            // The Save call then persists both the cleared first-start flag and the new version.
            SetPreviousVersion(info.PreviousLaunchVersion);
            info.PreviousLaunchVersion = WpfApplication.GetInstance().CurrentAppVersion;
            contextInfoStorage.Save(info);
        }

        /// <summary>
        /// This is the record persisted by contextInfoStorage. Only its two properties carry state
        /// between launches.
        /// </summary>
        private class AppContextInfo
        {
            private bool isFirstStart;
            private System.Version previousLaunchVersion;

            public bool IsFirstStart { get { return isFirstStart; } set { isFirstStart = value; } }
            public System.Version PreviousLaunchVersion { get { return previousLaunchVersion; } set { previousLaunchVersion = value; } }

            public AppContextInfo()
            {
                isFirstStart = true;
            }
        }

        private UserState userState;

        public UserState GetUserState() { return userState; }
        public void SetUserState(UserState value) { userState = value; }

        private string currentWorkspace;

        public string GetCurrentWorkspace() { return currentWorkspace; }
        public void SetCurrentWorkspace(string value) { currentWorkspace = value; }

        private readonly ManualResetEventSlim loginAllowedEvent;
        public ManualResetEventSlim GetLoginAllowedEvent() { return loginAllowedEvent; }

        private readonly ManualResetEventSlim sessionReadyEvent;
        public ManualResetEventSlim GetSessionReadyEvent() { return sessionReadyEvent; }

        public bool HasMainPageVm()
        {
            return MainPageVm != null;
        }

        private bool isReady;
        public bool GetIsReady() { return isReady; }
        public void SetIsReady(bool value) { isReady = value; }

        private bool isInitialized;
        public bool GetIsInitialized() { return isInitialized; }
        public void SetIsInitialized(bool value) { isInitialized = value; }

        private bool isStarted;
        public bool GetIsStarted() { return isStarted; }
        public void SetIsStarted(bool value) { isStarted = value; }

        private readonly List<UserNotification> pendingNotifications;
        /// <summary>
        /// This returns the live list rather than a copy, so callers add to and remove from the
        /// shared pending notifications.
        /// </summary>
        public List<UserNotification> GetPendingNotifications() { return pendingNotifications; }

        /// <summary>
        /// Blocks for up to 30 seconds, logs a warning, and then waits with no timeout. The method
        /// returns only after the event is set.
        /// </summary>
        public void WaitForLoginAllowed()
        {
            if (!GetLoginAllowedEvent().Wait(30000))
            {
                Log.Warn("Waiting LoginAllowedEvent for more than 30 seconds - suspiciously long ...");
                GetLoginAllowedEvent().Wait();
            }
        }

        /// <summary>
        /// Fallback order is the current profile store plus the stored context record, then the
        /// legacy XML file, then a default profile plus the stored context record.
        /// </summary>
        private (UserProfile userProfile, AppContextInfo contextInfo) LoadUserProfileAndContextInfo()
        {
            UserProfile userProfile = ProfileProvider.Load();
            if (userProfile != null) return (userProfile, contextInfoStorage.Load());

            userProfile = LegacyUserProfileLoader.Load(System.IO.Path.Combine(GetAppDataDirectory(), GetSettingsXmlFileName()));
            if (userProfile != null)
            {
                // For a legacy profile, the context record is built from the profile's own
                // first-start flag and launch version instead of being loaded from storage.
                AppContextInfo info = new AppContextInfo
                {
                    IsFirstStart = userProfile.IsFirstStart,
                    PreviousLaunchVersion = userProfile.PreviousLaunchVersion
                };
                return (userProfile, info);
            }

            return (ProfileProvider.CreateDefaultProfile(), contextInfoStorage.Load());
        }

        /// <summary>
        /// Initializes the shared logger once, before any instance can use it.
        /// </summary>
        static StartupCoordinator()
        {
            Log = LogManager.GetCurrentClassLogger();
        }
    }
}
