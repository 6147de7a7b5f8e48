/*
 * Triggers the China connectivity check from OS network-address changes and a one-shot timer, then
 * publishes the cached public IP for China environments. The constructor creates a disarmed timer,
 * subscribes to NetworkAddressChanged and starts an Initial check at once. While the tunnel is
 * active, each address change notifies the geo detector, drops the cached address if DNS is
 * configured, and re-arms the timer for two seconds, so a burst of events collapses into one
 * Timer-triggered check. The _timerGate lock orders arming and firing against Dispose, which sets
 * _disposed before unsubscribing and disposing the timer.
 */
using Logger = NLog.Logger;
using DeviceState;
using ChinaProbeResults;
using Networking.Routes;
using NLog;
using ChinaConnectivityContracts;
using DorlaTor.Core;
using System;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using ApplyResult = global::ChinaConnectivity.ChinaCheckTrigger;
using ConfigurationManager = DorlaTor.Core.ConfigurationManager;

namespace ChinaNetworkMonitoring
{
    /// <summary>
    /// Coalesced OS network-change + timer trigger for the China connectivity check.
    /// </summary>
    public sealed class ChinaNetworkChangeMonitor : IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly ChinaConnectivityManager _chinaConnectivityManager;
        private readonly INetworkManager _ipRouteManagerService;
        private readonly ChinaGeoDetector _chinaGeoDetector;
        private readonly IDeviceContextState _serviceContext;
        private readonly TimeProvider _timeProvider;
        private readonly ITimer _timer;
        private readonly object _timerGate = new object();
        private bool _disposed;

        /// <summary>
        /// Holds the task of the latest run; each timer fire replaces it, so earlier runs are no
        /// longer reachable through it.
        /// </summary>
        internal Task PendingCheck { get; private set; }

        public ChinaNetworkChangeMonitor(
            ChinaConnectivityManager chinaConnectivityManager,
            INetworkManager ipRouteManagerService,
            ChinaGeoDetector chinaGeoDetector,
            IDeviceContextState serviceContext)
            : this(chinaConnectivityManager, ipRouteManagerService, chinaGeoDetector, serviceContext, TimeProvider.System)
        {
        }

        internal ChinaNetworkChangeMonitor(
            ChinaConnectivityManager chinaConnectivityManager,
            INetworkManager ipRouteManagerService,
            ChinaGeoDetector chinaGeoDetector,
            IDeviceContextState serviceContext,
            TimeProvider timeProvider)
        {
            _chinaConnectivityManager = chinaConnectivityManager ?? throw new ArgumentNullException(nameof(chinaConnectivityManager));
            _ipRouteManagerService = ipRouteManagerService ?? throw new ArgumentNullException(nameof(ipRouteManagerService));
            _chinaGeoDetector = chinaGeoDetector ?? throw new ArgumentNullException(nameof(chinaGeoDetector));
            _serviceContext = serviceContext ?? throw new ArgumentNullException(nameof(serviceContext));
            this._timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
            // Infinite due time and period keep the timer idle until BeginCheck arms it, and the
            // infinite period makes every arming a single shot.
            this._timer = this._timeProvider.CreateTimer(
                this.OnTimerCallback,
                null,
                Timeout.InfiniteTimeSpan,
                Timeout.InfiniteTimeSpan);

            NetworkChange.NetworkAddressChanged += this.OnNetworkAddressChanged;
            // Runs a check at startup without waiting for an address change; the task is not
            // awaited here, and TryRunAsync catches its own exceptions.
            this.PendingCheck = TryRunAsync(ApplyResult.Initial);
        }

        private void OnNetworkAddressChanged(object? sender, EventArgs e)
        {
            this.RunConnectivityCheck();
        }

        /// <summary>
        /// Schedules a trigger after serializing against Dispose. A late native callback becomes a
        /// no-op once the monitor has been disposed.
        /// </summary>
        internal bool RunConnectivityCheck()
        {
            Logger.Trace("ChinaNetworkChangeMonitor got NetworkAddressChanged event");
            // With the tunnel down the event is ignored entirely: the geo detector is not told and
            // no check is scheduled.
            if (!this._ipRouteManagerService.IsTunnelActive())
            {
                return false;
            }

            this._chinaGeoDetector.OnNetworkChanged();

            // The cached address is invalidated only when DNS is configured; otherwise the
            // detector is notified but keeps its address.
            if (this._ipRouteManagerService.IsDnsConfigured())
            {
                this._chinaGeoDetector.InvalidateAddress();
            }

            return this.BeginCheck();
        }

        /// <summary>
        /// Arms the timer to run the check after a short delay, unless the monitor has been disposed.
        /// </summary>
        private bool BeginCheck()
        {
            lock (this._timerGate)
            {
                if (this._disposed)
                {
                    return false;
                }

                // Change resets the due time, so events at 0 ms and 1500 ms produce a single check
                // at 3500 ms rather than two.
                this._timer.Change(TimeSpan.FromMilliseconds(2000), Timeout.InfiniteTimeSpan);
                return true;
            }
        }

        /// <summary>
        /// Runs the check once the timer fires, unless the monitor has been disposed.
        /// </summary>
        private void OnTimerCallback(object? state)
        {
            ApplyResult reason;

            lock (this._timerGate)
            {
                // A callback that reaches the lock after Dispose set the flag returns without
                // starting a check.
                if (this._disposed)
                {
                    return;
                }

                reason = ApplyResult.Timer;
            }

            // The check starts outside the lock, so Dispose and further arming are not blocked
            // while it runs.
            this.PendingCheck = TryRunAsync(reason);
        }

        private async Task TryRunAsync(ApplyResult trigger)
        {
            try
            {
                await this._chinaConnectivityManager
                    .OnNetworkChangedAsync(CancellationToken.None, trigger)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                Logger.Trace("China connectivity check cancelled");
            }
            catch (Exception ex)
            {
                // Log and continue to the public IP publish.
                Logger.Warn(ex, "China connectivity check threw; swallowed by TryRunAsync");
            }

            // Both catch blocks above fall through, so the publish step still runs after a
            // cancelled or failed check.
            try
            {
                this.PublishPublicIpForChina();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "China public IP publish threw; the reported address may be stale");
            }
        }

        private void PublishPublicIpForChina()
        {
            // Outside a China environment nothing is published, even when the detector holds an
            // address.
            if (!ConfigurationManager.IsChinaEnvironment(
                    ConfigurationManager.SnapshotEnvironment()))
            {
                return;
            }

            string ip = this._chinaGeoDetector.GetCachedAddress();
            // A null or empty cached address, for example just after InvalidateAddress, skips the
            // publish rather than reporting an empty value.
            if (string.IsNullOrEmpty(ip))
            {
                return;
            }

            this._serviceContext.CacheAgentPublicIpForBiEvents(ip, this._serviceContext.BeginPublicIpProbe());
        }

        public void Dispose()
        {
            lock (this._timerGate)
            {
                if (this._disposed)
                {
                    return;
                }

                this._disposed = true;
                // Setting the flag and stopping the timer inside the lock means no later
                // BeginCheck can re-arm it.
                this._timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            }

            // Unsubscribing happens after the flag is set, so an event that still arrives reaches
            // BeginCheck and gets false.
            NetworkChange.NetworkAddressChanged -= this.OnNetworkAddressChanged;
            this._timer.Dispose();
        }
    }
}
