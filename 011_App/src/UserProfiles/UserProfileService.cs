/*
 * Serves user-profile requests that arrive over IPC. The constructor registers the instance as the
 * handler for IUserProfileSvc and builds a callback sender on the same invoker. LoadProfile
 * configures the shared settings manager for the calling process's owner and loads that user's
 * settings. GetUserProfile returns the manager's current profile. UpdateUserProfile applies a new
 * profile and connects when the change makes the settings valid.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.Core.NamedPipesIpc.Proxies;
using SettingsStorage;
using UserSettings;
using IUserProfileCallback = DorlaTor.Core.Ipc.Client.IUserProfileCallback;

namespace UserProfiles
{
    public class UserProfileService : IUserProfileSvc
    {
        private readonly SettingsManager _settingsManager;
        private readonly IpcConnection _connection;
        private readonly ProfileSession _session;
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set once in the constructor; LoadProfile hands it to the settings manager on every load.
        /// </summary>
        private IUserProfileCallback _callback;

        public IUserProfileCallback GetCallback()
        {
            return _callback;
        }

        private void SetCallback(IUserProfileCallback callback)
        {
            _callback = callback;
        }
        
        public async Task<UserProfile> LoadProfile(LoadProfileArgs args)
        {
            // Resolve SID for connectee
            string sid = System.Diagnostics.Process.GetProcessById(args.clientPid).OwnerSidStr();
            // Initialize settings manager
            _settingsManager.SetUserProfileCallback(GetCallback());
            _settingsManager.SetSettingsDirectory(args.userProfileDir);
            _settingsManager.SetSessionToken(sid);

            // The same SID serves as session token and as the key for the store being loaded.
            SettingsStore request = new(sid);
            bool result = _settingsManager.LoadProfile(request);
            if (!result)
            {
                // A false result becomes an exception, so the caller gets a failure instead of a
                // profile.
                throw new Exception("User profile load unexpectedly failed");
            }

            UserProfile user = _settingsManager.GetProfile();
            return user;
        }

        public UserProfileService(SettingsManager settingsManager, IpcConnection connection, ProfileSession session, IServerCallInvoker callInvoker)
        {
            _settingsManager = settingsManager;
            _connection = connection;
            _session = session;
            callInvoker.RegisterCallHandler(typeof(IUserProfileSvc), this);
            SetCallback(new UserProfileCallbackSender(callInvoker));
        }

        public Task<UserProfile> GetUserProfile()
        {
            // The profile is already held by the manager, so the task completes immediately.
            return Task.FromResult(_settingsManager.GetProfile());
        }

        public async Task UpdateUserProfile(UserProfile profile)
        {
            // Validity is captured before applying, so a connect happens only on an
            // invalid-to-valid change: invalid then valid connects, while valid then valid does
            // not.
            bool wasValid = _settingsManager.ValidateChange(false);
            _settingsManager.ApplyServerProfile(profile);
            if (_settingsManager.ValidateChange(false) && !wasValid)
            {
                _logger.Info("Connect from UpdateUserProfile");
                await ConnectionHelper.Connect(_connection, "UpdateUserProfile");
            }
        }
    }
}
