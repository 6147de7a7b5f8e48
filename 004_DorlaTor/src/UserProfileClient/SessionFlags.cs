/*
 * Client side of the user-profile hub. Connect attaches through GrpcClient, registers this object
 * as the callback, and starts a heartbeat. Every two seconds the heartbeat calls TestCallback and
 * waits up to two seconds for OnTestCallback to complete testTask. When the heartbeat fails and
 * the service is still reachable, Connect runs again with a higher retry count, and at five or
 * more it forces a fresh hub. Profile pushes from the service update settings, rewrite the
 * settings file, rescan Wi-Fi and notify the settings page and main page.
 */
using NLog;
using DorlaTor;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using System;
using System.Threading.Tasks;
using UserProfileStorage;

namespace UserProfileClient
{
    public class SessionFlags : IUserProfileCallback
    {
        private IUserProfileHub userProfileService;
        private bool _readLoggedInUserProfileFileFirstTime = false; // turn on flag when causing first time update after launch
        private TaskCompletionSource testTask;
        static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public bool IsCallbackEnabled()
        {
            return _readLoggedInUserProfileFileFirstTime;
        }

        public void SetCallbackEnabled(bool value)
        {
            _readLoggedInUserProfileFileFirstTime = value;
        }

        public void PushUserProfile()
        {
            userProfileService.UpdateUserProfile(WpfApplication.Current.UserSettings.Profile);
        }
        
        public void Connect(int failedRetries = 0)
        {
            try
            {
                // A new hub is made only when there is none, the client reports it disconnected,
                // or five heartbeats have failed. Otherwise the existing hub is kept and only a
                // new heartbeat loop starts.
                if (userProfileService == null || GrpcClient.IsDisconnected(userProfileService) || failedRetries >= 5)
                {
                    logger.Info($"Connecting to {nameof(IUserProfileHub)}. Failed retries = {failedRetries}");
                    userProfileService = GrpcClient.ConnectHub<IUserProfileHub, IUserProfileCallback>(this);
                    
                    // Connect does not wait for registration; a failure is only logged from the
                    // continuation.
                    userProfileService.SetCallback().ContinueWith(t =>
                    {
                        if (t.Exception != null)
                            logger.Error(t.Exception, $"{nameof(IUserProfileHub)} has no access to the Windows service.");
                    });
                }
            }
            catch (Exception ex)
            {
                logger.Info($"{nameof(IUserProfileHub)}: hub connection failed", ex);
            }
            // The heartbeat starts even if connecting threw. A null hub then makes TestCallback
            // throw straight into the reachability check.
            _ = Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        await Task.Delay(2000);
                        // Each round gets a fresh completion source, and OnTestCallback completes
                        // whichever one is current.
                        testTask = new TaskCompletionSource();
                        userProfileService.TestCallback();
                        await Retries.WaitForResultOrTimeout(testTask.Task, TimeSpan.FromSeconds(2));
                        // Only reset counter if succeeded
                        failedRetries = 0;
                    }
                }
                catch (Exception ex)
                {
                    // If the service is unreachable, nothing reconnects here and the heartbeat
                    // simply stops.
                    if (await WpfApplication.Current.ServiceManager.Client.IsServiceReachableRightNow())
                    {
                        logger.Info("IUserProfileHub: hub was disconnected with service alive, reconnecting...", ex);
                        // retry
                        Connect(failedRetries + 1);
                    }
                }
            });
        }
        public void OnTestCallback()
        {
            // TrySetResult keeps a repeated callback for an already completed round from throwing.
            testTask.TrySetResult();
        }

        public void OnUserProfileChanged(UserProfile profile, bool causingFirstTimeUpdate)
        {
            WpfApplication.Current.UserSettings.UpdateProfile(profile);
            ProfileStore.UpdateClientConfigFile(profile);
            WifiScanner.Instance.Refresh();

            // This method only ever turns the flag on, never off.
            if (causingFirstTimeUpdate)
            {
                SetCallbackEnabled(true);
            }

            // Either view model may not exist yet; a missing one is skipped.
            var mainPageVm = WpfApplication.Current.UserSettings?.MainPageVm;
            var settingsPage = WpfApplication.Current.UserSettings?.GetSettingPage();
            settingsPage?.SetState();
            mainPageVm?.DoWorkWhenSettingsChangedByAppSync();   // When app setting changes and detect change.. it will take action...   
        }
    }
}
