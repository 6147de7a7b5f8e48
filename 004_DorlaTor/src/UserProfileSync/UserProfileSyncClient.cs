/*
 * Keeps the app's user profile in step with a profile service reached over IPC. It registers
 * itself as the callback for profile changes, loads the profile on request and pushes local
 * changes back. Every incoming profile, whether loaded here or sent by the service, goes through
 * OnUserProfileChanged. That method stores the profile on the VPN service, writes it to the
 * settings cache file and asks the page view models to refresh.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

using NLog;

using DorlaTor.Core;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.Core.NamedPipesIpc.Proxies;

using SettingsCache;
using DorlaTor.Contracts;
using DorlaTor.ViewModel;

namespace UserProfileSync
{
    public class UserProfileSyncClient : IUserProfileCallback
    {
        private static readonly Logger logger;

        /// <summary>
        /// LoadProfileAsync creates this lazily when it is null. PushProfileUpdate uses it
        /// directly, so LoadProfileAsync must have run, or the field must have been assigned,
        /// before a push.
        /// </summary>
        public IUserProfileSvc ProfileService;

        private IClientCallInvoker callInvoker;
        private IVpnService vpnService;

        private bool isSyncPending;

        static UserProfileSyncClient()
        {
            logger = LogManager.GetCurrentClassLogger();
        }

        public UserProfileSyncClient(
            IClientCallInvoker callInvoker,
            IVpnService vpnService)
        {
            this.callInvoker = callInvoker;
            // Subscribing in the constructor lets the service call OnUserProfileChanged on this
            // instance.
            this.callInvoker.Subscribe(typeof(IUserProfileCallback), this);

            this.vpnService = vpnService;
        }

        public bool IsSyncPending
        {
            get
            {
                return isSyncPending;
            }
            set
            {
                isSyncPending = value;
            }
        }

        /// <summary>True once a profile synced with the SDP channel has arrived (IsSyncPending), until sign-out.</summary>
        public bool IsSyncedWithService() => IsSyncPending;

        public void PushProfileUpdate()
        {
            ProfileService.UpdateUserProfile(
                vpnService.UserProfile);
        }

        /// <summary>
        /// This is async void, but LoadProfileAsync catches and logs its own exceptions, so none
        /// escape from here.
        /// </summary>
        public async void RefreshProfileAsync()
        {
            await LoadProfileAsync();
        }

        internal async Task LoadProfileAsync()
        {
            try
            {
                if (ProfileService == null)
                {
                    ProfileService = new UserProfileSvcClient(
                        callInvoker);
                }

                var profile = await ProfileService.LoadProfile(
                    new LoadProfileArgs
                    {
                        clientPid = Process.GetCurrentProcess().Id,
                        userProfileDir = DorlaTorProcess.GetAppDataDirectory()
                    });

                // A profile loaded here is marked as not synced, so it never sets IsSyncPending.
                // Only a service callback with syncedWithSdpc true does that.
                OnUserProfileChanged(
                    new OnUserProfileChangedArgs
                    {
                        userProfile = profile,
                        syncedWithSdpc = false
                    });
            }
            catch (Exception ex)
            {
                logger.Error(
                    ex,
                    "Failed to connect user profile hub");
            }
        }

        public void OnUserProfileChanged(
            OnUserProfileChangedArgs args)
        {
            vpnService.UserProfile = args.userProfile;

            SettingsCacheFile.Save(
                args.userProfile);

            // This method only ever sets the flag to true and never clears it.
            if (args.syncedWithSdpc)
            {
                IsSyncPending = true;
            }

            var mainPageVm = vpnService.MainPageVm;
            var settingsPageVm = vpnService.SettingsPageVm;
            var loginPageVm = vpnService.LoginPageVm;

            // Each view model may be null, so the calls are null-conditional. The settings page
            // refreshes before the main and login pages.
            settingsPageVm?.SetState();
            mainPageVm?.DoWorkWhenSettingsChangedByAppSync();
            loginPageVm?.DoWorkWhenSettingsChangedByAppSync();
        }
    }
}
