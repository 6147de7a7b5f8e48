/*
 * Serves user profile requests arriving over IPC. The constructor registers this instance as the
 * handler for IUserProfileSvc calls and wraps the same invoker in a callback sender. LoadProfile
 * finds the caller's SID from its process and uses it to set up and load the shared
 * UserProfileManager. UpdateUserProfile merges a profile into that manager and then applies the
 * always-on and forced-upgrade settings through the VPN host.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using NLog;
using ProfileSync;
using DorlaTor.Core;
using DorlaTor.Core.Connectivity;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.Core.NamedPipesIpc.Proxies;
using DorlaTor.Core.WebApiInterface;
using SettingsStorage;
using VpnService;

namespace UserProfileHost
{
    public class UserProfileService : IUserProfileSvc
    {
        private readonly UserProfileManager _settingsSvc;
        private readonly IVpnServiceHost _vpnController;
        private readonly TrustedNetworkMonitor _trustedNetworkMonitor;
        private readonly IConnectionDecisionEvaluator _connectionDecisionEvaluator;
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private IUserProfileCallback _callback;

        public IUserProfileCallback GetCallback()
        {
            return _callback;
        }

        public Task<UserProfile> LoadProfile(LoadProfileArgs args)
        {
            // The SID comes from the owner of the process with the client's pid, not from a value
            // supplied in args.
            var userSid = Process.GetProcessById(args.clientPid).OwnerSidStr();
            _settingsSvc.SetUserProfileCallback(GetCallback());
            _settingsSvc.SetUserProfileDir(args.userProfileDir);
            _settingsSvc.SetUserSid(userSid);
            var settingsStore = new SettingsStore(userSid);
            if (!_settingsSvc.LoadUserProfile(settingsStore))
            {
                // The method is not async, so this exception is thrown straight from the call
                // rather than carried in the returned task.
                throw new Exception("User profile load unexpectedly failed");
            }
            return Task.FromResult(_settingsSvc.GetCurrentUserProfile());
        }

        public UserProfileService(UserProfileManager settingsSvc,
            IVpnServiceHost controller,
            TrustedNetworkMonitor trustedNetworkMonitor,
            IServerCallInvoker callInvoker,
            IConnectionDecisionEvaluator connectionDecisionEvaluator)
        {
            _settingsSvc = settingsSvc;
            _vpnController = controller;
            _trustedNetworkMonitor = trustedNetworkMonitor;
            _connectionDecisionEvaluator = connectionDecisionEvaluator;
            // Once registered, incoming IUserProfileSvc calls on this invoker are routed to this
            // instance.
            callInvoker.RegisterCallHandler(typeof(IUserProfileSvc), this);
            _callback = new UserProfileCallbackSender(callInvoker);
        }

        public Task<UserProfile> GetUserProfile()
        {
            return Task.FromResult(_settingsSvc.GetCurrentUserProfile());
        }

        public async Task UpdateUserProfile(UserProfile profile)
        {
            // This is the same reference as _settingsSvc, so both arguments to ApplySettingsAsync
            // refer to the merged manager.
            var previousSettingsSvc = _settingsSvc;
            _connectionDecisionEvaluator.UpdateProviderState("profile", ProviderReadiness.Updating);
            try
            {
                _settingsSvc.MergeUserProfile(profile);
                await ApplySettingsAsync(previousSettingsSvc, _settingsSvc);
            }
            finally
            {
                // Runs even when the merge or apply throws, so the "profile" provider is set back
                // to Ready.
                _connectionDecisionEvaluator.UpdateProviderState("profile", ProviderReadiness.Ready);
            }
        }

        public async Task ApplySettingsAsync(UserProfileManager previousSettingsSvc, UserProfileManager currentSettingsSvc)
        {
            var alwaysOnEnabled = currentSettingsSvc.GetCurrentUserProfile().AlwaysOnEnabled;
            // A null value sends no always-on change to the VPN host.
            if (alwaysOnEnabled != null)
            {
                await _vpnController.ChangeAlwaysOn(alwaysOnEnabled.Value);
            }

            var currProfile = currentSettingsSvc.GetCurrentUserProfile();
            // A null AutomaticUpdates does not count as disabled. For example, with
            // AutomaticUpdates null and AlwaysOnEnabled true, no forced upgrade happens even when
            // one is required.
            if (currProfile.ForcedUpgrageRequired(WebApi.AppConfig, Utils.GetCurrentAppVersion)
                && (currProfile.AutomaticUpdates?.Value == false
                    || (currProfile.AlwaysOnEnabled != null && !currProfile.AlwaysOnEnabled.Value)))
            {
                await _vpnController.ForceUpgrade();
            }
        }
    }
}
