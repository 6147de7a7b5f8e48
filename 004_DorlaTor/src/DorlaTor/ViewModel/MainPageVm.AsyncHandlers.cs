/*
 * Async handlers of the main page view model. They subscribe to service callbacks, sign out,
 * restart the agent, react to service events about locations, dropped connections and the public
 * IP, and refresh flag images. Handlers that query the service catch disconnection or cancellation
 * and then return or log instead of updating the page. RefreshImagesAsync gates its work through
 * _pendingImagesRefresh and waits for the connection to settle first. The small nested classes at
 * the end hold the state that delegates passed to LINQ, Rx and dispatcher calls would otherwise
 * capture.
 */
#nullable enable
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.Core.Vpn;
using DorlaTor.Enums;
using DorlaTor.Languages;
using Reporting;
using ViewModelContracts;
using WindowDiagnostics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;

namespace DorlaTor.ViewModel
{
    using EventReporting = global::Reporting.EventReporting; // the service's EventReporting namespace would hide the class here
    public partial class MainPageVm : SupportViewModelBase,
        IMainPageHost,
        Core.Ipc.Client.IVpnSvcCallback
    {
        private async Task SubscribeAndPushStateAsync()
        {
            // When this instance is already the registered subscriber, it returns without
            // resubscribing or asking for another state push.
            if (ReferenceEquals(_currentCallbackSubscriber, this))
            {
                return;
            }

            if (_currentCallbackSubscriber != null)
            {
                // Removing the previous subscriber first keeps a single registered callback
                // subscriber.
                _applicationServices.IpcCallInvoker.Unsubscribe(typeof(IVpnSvcCallback), _currentCallbackSubscriber);
            }

            // The assignment inside the call records this instance as current subscriber. Because
            // the state push is awaited only after subscribing, callbacks it triggers can reach
            // this instance.
            _applicationServices.IpcCallInvoker.Subscribe(typeof(IVpnSvcCallback), _currentCallbackSubscriber = this);
            await _vpnSvcClient.PushStateToClient();
        }

        public async Task DisconnectAndTerminateAsync(string disconnectReason)
        {
            // The hub connection is awaited before Terminate so the terminate request goes over an
            // established link.
            await ConnectToVpnHub();
            _vpnSvcClient.Terminate(disconnectReason);
        }

        private async Task SignOutAsync()
        {
            // Shading and the loading text are set before any await, so the page shows the
            // signing-out state while the awaits run.
            IsShaded = true;
            IsLoading = true;
            LoadingText = Resources.SigningOut;
            await SetSignedOutStateAsync();
            await UpdateTaskbarTooltipAsync();
            // Service events are unhooked last, after the signed-out state and the taskbar tooltip
            // are already updated.
            UnhookServiceEvents();
        }

        private async Task RestartAgentAsync()
        {
            Logger.Info("User requested agent restart from the support tab. " + WindowStateReader.DescribeWindowState());
            // The window is hidden and closed before the awaited report, and the agent restart
            // runs only after the report call completes.
            _application.MainWindow.Hide();
            _application.MainWindow.Close();
            await EventReporting.ReportEventAsync(ReportingEvent.BuildResetFromSupportTabEvent(), true);
            _applicationServices.RestartAgent();
        }

        /// <summary>
        /// Runs as async void, so callers cannot await it. A service disconnect or cancellation
        /// ends it without touching the selection.
        /// </summary>
        private async void OnLocationsUpdated()
        {
            var matcher = new NetworkIdMatcher();
            bool isAutomatic;
            try
            {
                (string, bool) bestNetwork = await _vpnSvcClient.GetBestNetworkId();
                matcher.newNetworkId = bestNetwork.Item1;
                isAutomatic = bestNetwork.Item2;
            }
            catch (IpcDisconnectedException)
            {
                return;
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // Automatic picks the first AutomaticLocationVm. Otherwise the first location whose
            // LocationId equals the returned id is chosen. In both cases FirstOrDefault passes
            // null when nothing matches.
            if (isAutomatic)
            {
                SelectConfiguration(LocationsVm.OfType<AutomaticLocationVm>().FirstOrDefault());
            }
            else
            {
                SelectConfiguration(LocationsVm.FirstOrDefault(matcher.MatchesNewNetworkId));
            }
        }

        private async void OnConnectionDropped(int popUpDelay)
        {
            var notifier = new ConnectionDroppedNotifier { Owner = this };
            // No notification is prepared unless the current profile asks for VPN state
            // notifications.
            if (!(bool)CurrentProfile.NotifyVPNStateChange)
            {
                return;
            }

            try
            {
                // Cancelling the previous source restarts the delay on each new drop. The earlier
                // call's Task.Delay then throws TaskCanceledException, which is logged below, so
                // only the latest drop shows a balloon.
                reconnectBaloonCts?.Cancel();
                reconnectBaloonCts = new CancellationTokenSource();
                await Task.Delay(popUpDelay, reconnectBaloonCts.Token);
                var killSwitchSettings = await _applicationServices.ServiceConfigSvc.GetKillSwitchSettings();
                // Kill switch counts as active only when enabled (null is off) and split tunneling
                // is off on the selected location. Active shows the always-on or kill-switch
                // title; otherwise it shows the reconnecting title with the short display name.
                bool killSwitchActive = killSwitchSettings.IsKillSwitchEnabled.GetValueOrDefault() && !SplitTunnelingEnabledOnSelectedLocation;
                notifier.vm = new ConnectionDroppedWarnVm
                {
                    Title = killSwitchActive
                        ? (AlwaysOnEnabled ? Resources.AlwaysOnIsOn : Resources.VpnKillSwitchOn)
                        : string.Format(Resources.IsReconnecting, _skinManager.AppDispNameShort),
                    Text = killSwitchActive
                        ? string.Format(Resources.DisconnectedKillSwitch, _skinManager.AppDispNameShort)
                        : string.Format(Resources.DisconnectedAutoReconnect, _skinManager.AppDispNameShort),
                    BaloonPriority = SessionMode.Normal
                };
                // The notification is queued on the application dispatcher rather than shown from
                // this continuation.
                _applicationDispatcher.BeginInvoke(new Action(notifier.ShowDroppedNotification));
            }
            catch (TaskCanceledException)
            {
                Logger.Info("Reconnect baloon task was cancelled");
            }
            catch (IpcDisconnectedException)
            {
                Logger.Info("Service link was down while preparing the reconnect baloon");
            }
        }

        private async Task RefreshImagesAsync(IEnumerable<LocationVm> allUndeletedAndNew)
        {
            // When TryEnqueue2 returns false, this call does no refresh at all.
            if (!_pendingImagesRefresh.TryEnqueue2(allUndeletedAndNew.ToArray()))
            {
                return;
            }

            // Tracks whether this call still has to dequeue. It is cleared right after its own
            // TryDequeue2, so the finally block dequeues only when cancellation or an exception
            // came first.
            bool refreshPending = true;
            try
            {
                try
                {
                    CancellationToken token = _imagesRefreshCts.Token;
                    // Waits 500 ms, then up to 30 s for a Connected or Disconnected state. On
                    // timeout it refreshes anyway.
                    await Task.Delay(500, token);
                    Task<VPNConnectionState> stableTask = WhenConnectionStable();
                    try
                    {
                        await stableTask.WaitAsync(TimeSpan.FromSeconds(30), token);
                    }
                    catch (TimeoutException)
                    {
                        ObserveAbandonedTask(stableTask);
                        Logger.Trace("Connection did not stabilise within the wait; refreshing anyway");
                    }

                    bool hasPending = _pendingImagesRefresh.TryDequeue2(out LocationVm[] locations);
                    refreshPending = false;
                    if (!hasPending)
                    {
                        return;
                    }

                    // Preloads every flag URI first. Each location's image is then loaded and
                    // assigned in a continuation that is not awaited, so its failures are not
                    // caught by the handlers below.
                    await _imageProvider.PreloadImagesAsync(locations.Select(LocationFilterCache.Instance.GetFlagImage), token);
                    foreach (LocationVm location in locations)
                    {
                        var assigner = new FlagImageAssigner { location = location };
                        _imageProvider.LoadImageAsync(assigner.location.FlagImageUri).ContinueWith(assigner.AssignFlagImage);
                    }
                }
                catch (OperationCanceledException)
                {
                    Logger.Trace("Image cache refresh cancelled");
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "Unexpected exceptions while updating images");
                }
            }
            finally
            {
                if (refreshPending)
                {
                    _pendingImagesRefresh.TryDequeue2(out _);
                }
            }
        }

        private async void OnPublicIpUpdated()
        {
            // Outside the Connected state the displayed IP is cleared and no lookup starts.
            if (ConnectionState != VPNConnectionState.Connected)
            {
                PublicIp = string.Empty;
                return;
            }

            PublicIp = Resources.Refreshing;
            // Spaces lookups at least 15 s after _lastUpdatePublicIpCall. For example, 6000 ms
            // since the last call means a 9000 ms delay; a negative or ≥15000 ms gap means no
            // delay.
            TimeSpan sinceLastCall = DateTime.UtcNow - _lastUpdatePublicIpCall;
            if (sinceLastCall.TotalMilliseconds > 0d && sinceLastCall.TotalMilliseconds < 15000d)
            {
                await Task.Delay(15000 - (int)sinceLastCall.TotalMilliseconds);
            }

            // The lookup runs on the thread pool and is not awaited, so this handler returns
            // without waiting for it.
            _ = Task.Run(new Func<Task>(UpdatePublicIp));
        }

        private async Task<VPNConnectionState> WhenConnectionStable()
        {
            // Completes with the first state from stateChanges that is Connected or Disconnected.
            return await stateChanges.FirstAsync(LocationFilterCache.Instance.IsActiveOrIdle).ToTask();
        }

        // The state the lambdas of the methods above share, as named classes.

        private sealed class LocationFilterCache
        {
            /// <summary>
            /// One shared, stateless instance supplies the method delegates used above.
            /// </summary>
            public static readonly LocationFilterCache Instance = new LocationFilterCache();

            public string GetFlagImage(LocationVm location) => location.FlagImageUri;

            /// <summary>Connected or disconnected: no connection attempt under way.</summary>
            public bool IsActiveOrIdle(VPNConnectionState state) => state == VPNConnectionState.Connected || state == VPNConnectionState.Disconnected;
        }

        private sealed class FlagImageAssigner
        {
            /// <summary>
            /// Set through the object initializer before AssignFlagImage runs, hence the
            /// null-forgiving default.
            /// </summary>
            public LocationVm location = null!;

            /// <summary>
            /// Reads Result inside the LoadImageAsync continuation and stores the bitmap on the
            /// location.
            /// </summary>
            public void AssignFlagImage(Task<System.Windows.Media.Imaging.BitmapImage> image) => location.FlagImage = image.Result;
        }

        private sealed class NetworkIdMatcher
        {
            public string? newNetworkId;

            /// <summary>
            /// Exact string comparison; a null newNetworkId matches only a location whose
            /// LocationId is null.
            /// </summary>
            public bool MatchesNewNetworkId(LocationVm location) => location.LocationId == newNetworkId;
        }

        private sealed class ConnectionDroppedNotifier
        {
            public MainPageVm Owner = null!;
            public ConnectionDroppedWarnVm vm = null!;

            /// <summary>
            /// Invoked on the dispatcher and hands the prepared view model to the owning page.
            /// </summary>
            public void ShowDroppedNotification() => Owner.ShowConnectionDroppedNotification(vm);
        }
    }
}
