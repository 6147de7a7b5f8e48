/*
 * Helpers for the main page view model that react to sign-out, the background service connection
 * and VPN connect requests. After a connect, the public IP is polled until it resolves, which then
 * completes the connection flow. On attaching to the Windows service, the IPC client events are
 * wired and any notices queued in the shared app context (pending user notifications,
 * session-expiry notice, upgrade and update-failed flags) are shown once and then cleared.
 * Connection requests are moved off the UI thread before calling the VPN service client.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using DorlaTor.Messages;
using DorlaTor.Core;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.Core.Vpn;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Languages;

namespace DorlaTor.ViewModel
{
    public partial class MainPageVm : SupportViewModelBase, IMainPageHost, IVpnSvcCallback
    {
        /// <summary>
        /// Clears the signed-in flag in the app context, refreshes the statistics page and updates
        /// the taskbar icon when the application instance provides one.
        /// </summary>
        private async Task SetSignedOutStateAsync()
        {
            _appContext.IsUserSignedIn = false;
            _appContext.SetLoggedIn(false);
            _appContext.StatisticsPageVm?.NotifyStateChanged();

            TaskbarIconVm taskbarIconVm = WpfApplication.GetInstance()?.GetTaskbarIconVm();
            if (taskbarIconVm != null)
                taskbarIconVm.IsUserSignedIn = false;
        }

        private async Task UpdatePublicIp()
        {
            // Up to 61 attempts with a 5-second pause after each failure, so polling lasts about
            // five minutes before giving up.
            for (int retries = 0; retries <= 60; retries++)
            {
                // Checked on every attempt so polling stops as soon as the tunnel drops or
                // disconnects.
                if (ConnectionState != VPNConnectionState.Connected)
                {
                    Logger.Info($"{nameof(UpdatePublicIp)}: stopping attempts because connection state is {ConnectionState}");
                    return;
                }

                var geoIpRes = await _applicationServices.GetAgentPublicIp();
                string ip = geoIpRes.GeoIpInfo.Ip;

                // The lookup returns the UNKNOWN_GEOIP placeholder while the address is not yet
                // known, so only a different value counts as resolved.
                if (ip != GeoIpHelper.UNKNOWN_GEOIP.Ip)
                {
                    PublicIp = ip;
                    _lastUpdatePublicIpCall = DateTime.UtcNow;
                    Logger.Info($"{nameof(UpdatePublicIp)}: public IP resolved");

                    _appContext.StatisticsPageVm?.NotifyPublicIpResolved();

                    // Connection success is reported only after a real public IP is known.
                    OnConnectionSucceeded();
                    return;
                }

                await Task.Delay(5000);
            }

            Logger.Warn($"{nameof(UpdatePublicIp)}: failed after all retries");
        }

        private async Task<LoginState> GetLoginStatusAsync() => await _applicationServices.LoginSvc.GetLoginStatus();

        private async Task EnableRestartAfterDelayAsync(CancellationTokenSource cts)
        {
            // If the token is cancelled the delay throws, so the restart option is never enabled.
            await Task.Delay(60_000, cts.Token);
            IsRestartAvailable = true;
            // The combined visibility property depends on IsRestartAvailable, so its change is
            // raised by name as well.
            RaisePropertyChanged("IsRestartAvailableAndResetVisible");
        }

        private void HandleWinServiceEvents(bool showUpgradedNotification)
        {
            IIpcClient ipcClient = _applicationServices.IpcClient;

            // Removing before adding keeps a single subscription when this method runs more than
            // once.
            ipcClient.OnDisconnected -= OnWinServiceDisconnected;
            ipcClient.OnDisconnected += OnWinServiceDisconnected;

            bool isConnected = ipcClient.IsConnected;
            if (isConnected)
            {
                // The client is already connected, so the handler is run now instead of
                // subscribing to a connect event.
                OnWinServiceConnected(ipcClient, EventArgs.Empty);
            }
            else
            {
                ipcClient.OnConnected -= OnWinServiceConnected;
                ipcClient.OnConnected += OnWinServiceConnected;
            }

            ipcClient.OnReconnected -= OnWinServiceReconnected;
            ipcClient.OnReconnected += OnWinServiceReconnected;

            // Holding the lock over both the replay and Clear keeps a notification added under the
            // same lock from being cleared without being shown.
            lock (_appContext.UserNotifications)
            {
                foreach (UserNotification notification in _appContext.UserNotifications)
                    _applicationServices.OnNotificationToUser(notification);

                _appContext.UserNotifications.Clear();
            }

            SessionExpiringNotification sessionExpiring = _appContext.TakeSessionExpiringNotice();
            // The taken notice is shown only if the session has not already ended.
            if (sessionExpiring != null && sessionExpiring.SessionEndUtc > DateTime.UtcNow)
                ShowSessionExpiringNotification(sessionExpiring);

            if (showUpgradedNotification)
                CallOnMainThread(() => ShowUpgradedNotification(_applicationInfo.CurrentAppVersion.ToString()));

            if (_appContext.IsUpdateFailed())
            {
                // The flag is reset before showing so the failure notice appears once.
                _appContext.SetUpdateFailed(false);
                CallOnMainThread(ShowUpdateFailedNotification);
            }

            // The Connect command is re-evaluated on the dispatcher only when connectivity
            // actually changed.
            if (canConnect != isConnected)
            {
                canConnect = isConnected;
                _applicationDispatcher.BeginInvoke(() => Connect.RaiseCanExecuteChanged());
            }
        }

        private void SendConnectionState()
        {
            MessengerInstance.Send(new ConnectionStateMessage { ConnectionState = ConnectionState });
        }

        private async void ConnectToLocation(LocationVm activeLocation, string caller)
        {
            // On the UI thread the same call is re-queued to the thread pool and this one returns,
            // so the service calls below never block the UI.
            if (_applicationDispatcher.CheckAccess())
            {
                _ = Task.Run(() => ConnectToLocation(activeLocation, caller));
                return;
            }

            Logger.Info("User connects via " + activeLocation.Name + "   Caller: " + caller);

            try
            {
                if (TroubleshootingFlags.SimulateDelayBeforeConnecting())
                    Thread.Sleep(5000);

                // Network and protocol are set before the connect request so the service connects
                // with the user's choices.
                await _vpnSvcClient.SelectNetwork((activeLocation.LocationId, activeLocation is AutomaticLocationVm));
                await _vpnSvcClient.SelectProtocol(CurrentProfile.ProtocolType);
                // The connect call is not awaited; its errors are logged and shown by the
                // continuation, not by the catch below.
                _ = _vpnSvcClient.ConnectVpnByUser().ContinueWith(t => LogAndShowConnectionErrorsOnUiIfNeeded(t.Exception));
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Unexpected exception on Connect");
                // Only failures from selecting network or protocol reach here; the state is reset
                // and a generic error is shown.
                ConnectionState = VPNConnectionState.Disconnected;
                ShowConnectionError(ConnectionErrorType.Unknown);
            }
        }

        private void LaunchWslMtuChange(int wslEth0Mtu, int suggestedWslMtu, string wslWarnTitle)
        {
            string mtuCommand = $"sudo ip link set dev eth0 mtu {suggestedWslMtu}";

            // Shell execute opens a visible WSL terminal where the user types the sudo password;
            // EnableRaisingEvents is needed for Exited to fire.
            Process cmd = new Process
            {
                StartInfo = new ProcessStartInfo("wsl")
                {
                    CreateNoWindow = false,
                    UseShellExecute = true,
                    Arguments = $"echo '{DorlaTorProcess.ProductName} needs password to execute \"{mtuCommand}\"" +
                                $" (the change will persist until the reboot)'; {mtuCommand}; exit"
                },
                EnableRaisingEvents = true
            };
            Logger.Trace($"WSL: launching terminal to change eth0 mtu: {wslEth0Mtu} -> {suggestedWslMtu}");
            cmd.Exited += (sender, e) =>
            {
                int mtu = GetEth0MtuFromWsl();
                // Success means the MTU read back is at or below the target, e.g. 1500 -> 1400
                // reads 1400 and passes, while a cancelled prompt still reads 1500 and fails.
                bool done = mtu <= suggestedWslMtu;
                string status = done ? "changed successfully" : "change cancelled or failed";
                Logger.Info($"WSL: eth0 mtu {status} ({wslEth0Mtu} -> {mtu})");
                if (done)
                {
                    // Only the WSL warning is dismissed; a different top notification is left in
                    // place.
                    if (string.Equals(wslWarnTitle, TopNotification?.Title, StringComparison.OrdinalIgnoreCase))
                    {
                        TopNotification = null;
                    }
                }
            };

            cmd.Start();
        }

        private void ShowConnectionStatusNotification(string msg, bool showAlways)
        {
            // Skipped while the main window is visible unless showAlways is set.
            if (_application.MainWindow.IsVisible && !showAlways)
                return;

            _appCommands.ShowNotificationWindow(new TopNotification
            {
                Title = Resources.ConnectionStatus,
                MessagePt1 = msg,
                Mode = TopNotificationMode.Info
            }, false, false);
        }

        private void ShowConnectionDroppedNotification(ConnectionDroppedWarnVm vm)
        {
            _appCommands.ShowNotificationWindow(new TopNotification
            {
                Title = vm.Title,
                MessagePt1 = vm.Text
            }, false, false);
        }

        private void UpdateCanChangeNetwork(bool canChangeNetworks)
        {
            canChangeNetwork = canChangeNetworks;
            // Lets the navigate command re-query whether it can run with the new value.
            NavigateToLocationPageCommand.RaiseCanExecuteChanged();
        }

        private void ShowSessionExpiringBanner(TopNotification sessionExpiringBanner)
        {
            _appCommands.ShowNotificationWindow(sessionExpiringBanner, true, true);
        }
    }
}
