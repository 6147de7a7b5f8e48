/*
 * Tells the connected UI client when the machine's default network changes: address-change events
 * and client connections restart a single debounce timer, whose callback reads the default
 * adapter's details and the connected SSID into a NetworkIdentity value. The callback compares
 * that value with the last one reported and calls the client back only when they differ. The
 * timer, retry flag, client count and last reported identity are shared by event handlers and the
 * timer thread, so they are only touched under syncRoot. If the adapter cannot be resolved, the
 * callback retries once before reporting the no-adapter identity.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using App.Ipc;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.NamedPipesIpc;

namespace NetworkIdentityWatch
{
    /// <summary>
    /// Watches for network identity changes and notifies the connected UI
    /// client when the identity of the current network changes.
    /// </summary>
    public sealed class NetworkIdentityMonitor : IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        #region CONSTANTS
        /// <summary>
        /// Debounce delay applied before re-reading the network identity after
        /// a network address change is raised, to let the identity stabilise.
        /// </summary>
        private static readonly TimeSpan ChangePropagationDelay = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Retry delay used when the identity cannot be resolved
        /// (e.g. the default adapter is not yet available).
        /// </summary>
        private static readonly TimeSpan ReadRetryDelay = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Identity used when no default adapter is available.
        /// </summary>
        private static readonly NetworkIdentity LastNoIdentity = new NetworkIdentity(-1, string.Empty, string.Empty, string.Empty, string.Empty);
        #endregion

        #region FIELDS
        private readonly INetworkInterfaceHelper networkInterfaceHelper;
        private readonly IWifiScannerSvc wifiScannerSvc;
        private readonly App.Ipc.IHolder<ISvcToUiCallbacks> clientCallbackProvider;
        private readonly IIpcServer ipcServer;
        private readonly TimeProvider timeProvider;

        private readonly object syncRoot = new object();
        /// <summary>
        /// It is a one-shot timer. Each Change call replaces any pending due time, so a burst of
        /// events within two seconds of each other collapses into a single read two seconds after
        /// the last one.
        /// </summary>
        private readonly ITimer debounceTimer;

        /// <summary>
        /// This is null until the first report. Record equality against null is false, so the first
        /// resolved identity is always reported.
        /// </summary>
        private NetworkIdentity lastReportedIdentity;
        /// <summary>
        /// This is set when a null read has scheduled the one-second retry. A second null read
        /// while it is set falls through and reports LastNoIdentity.
        /// </summary>
        private bool retryScheduled;
        /// <summary>
        /// When this is zero, timer ticks skip the read entirely, since nobody would receive the
        /// notification.
        /// </summary>
        private int connectedClientCount;
        private bool disposed;
        #endregion

        public NetworkIdentityMonitor(
            INetworkInterfaceHelper networkInterfaceHelper,
            IWifiScannerSvc wifiScannerSvc,
            App.Ipc.IHolder<ISvcToUiCallbacks> clientCallbackProvider,
            IIpcServer ipcServer)
            : this(networkInterfaceHelper, wifiScannerSvc, clientCallbackProvider, ipcServer, TimeProvider.System)
        {
        }

        /// <summary>
        /// The TimeProvider drives the debounce timer, so a manual provider can advance time
        /// instead of waiting on real delays.
        /// </summary>
        internal NetworkIdentityMonitor(
            INetworkInterfaceHelper networkInterfaceHelper,
            IWifiScannerSvc wifiScannerSvc,
            App.Ipc.IHolder<ISvcToUiCallbacks> clientCallbackProvider,
            IIpcServer ipcServer,
            TimeProvider timeProvider)
        {
            this.networkInterfaceHelper = networkInterfaceHelper ?? throw new ArgumentNullException(nameof(networkInterfaceHelper));
            this.wifiScannerSvc = wifiScannerSvc ?? throw new ArgumentNullException(nameof(wifiScannerSvc));
            this.clientCallbackProvider = clientCallbackProvider ?? throw new ArgumentNullException(nameof(clientCallbackProvider));
            this.ipcServer = ipcServer ?? throw new ArgumentNullException(nameof(ipcServer));
            this.timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));

            // Infinite due time and period create the timer dormant. It only fires after a Change
            // call arms it.
            debounceTimer = this.timeProvider.CreateTimer(
                OnDebounceTimerElapsed,
                null,
                Timeout.InfiniteTimeSpan,
                Timeout.InfiniteTimeSpan);

            ipcServer.OnClientConnected += OnClientConnected;
            ipcServer.OnClientDisconnected += OnClientDisconnected;
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        }

        private void OnClientConnected(object sender, ClientConnectedEventArgs e)
        {
            lock (syncRoot)
            {
                connectedClientCount++;
                if (disposed)
                {
                    return;
                }

                // Detect the network the client is currently on without
                // waiting for the first network change event.
                debounceTimer.Change(ChangePropagationDelay, Timeout.InfiniteTimeSpan);
            }
        }

        private void OnClientDisconnected(object sender, ClientConnectedEventArgs e)
        {
            lock (syncRoot)
            {
                // This keeps the count from going negative on a disconnect without a matching
                // connect.
                if (connectedClientCount > 0)
                {
                    connectedClientCount--;
                }
            }
        }

        /// <summary>
        /// The flag is set and the timer stopped under the lock, so a tick already running sees
        /// disposed and returns before touching state or calling the client. Unsubscribing and
        /// disposing happen after the lock is released.
        /// </summary>
        public void Dispose()
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return;
                }
                disposed = true;
                debounceTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            }

            ipcServer.OnClientConnected -= OnClientConnected;
            ipcServer.OnClientDisconnected -= OnClientDisconnected;
            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            debounceTimer.Dispose();
        }

        private void OnNetworkAddressChanged(object sender, EventArgs e)
        {
            RequestRefresh();
        }

        internal void RequestRefresh()
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return;
                }

                // A fresh network triggered a new check, so any retry that was
                // waiting for identity resolution is superseded by this one.
                retryScheduled = false;
                // Restarting the full two-second delay postpones any pending tick, including a
                // one-second retry.
                debounceTimer.Change(ChangePropagationDelay, Timeout.InfiniteTimeSpan);
            }
        }

        private void OnDebounceTimerElapsed(object state)
        {
            NetworkIdentity currentIdentity;
            try
            {
                lock (syncRoot)
                {
                    // The lock is released before the identity read, so slow adapter or Wi-Fi
                    // queries do not block event handlers.
                    if (connectedClientCount == 0)
                    {
                        return;
                    }
                }

                currentIdentity = GetCurrentNetworkIdentity();
            }
            catch (Exception exception)
            {
                // A failed read is only logged. No retry is armed, so the next event or client
                // connection must trigger another attempt.
                Logger.Error(exception, "Failed to read the network identity");
                return;
            }

            lock (syncRoot)
            {
                if (disposed)
                {
                    return;
                }

                // Example: a client connects and two seconds later no adapter exists, giving null.
                // This arms a retry one second later. If that read is null again, retryScheduled
                // is true, so LastNoIdentity is reported unless it was already the last report.
                if (currentIdentity == null && !retryScheduled)
                {
                    // The identity can briefly be unavailable right after an
                    // adapter or address change, so retry once shortly.
                    retryScheduled = true;
                    debounceTimer.Change(ReadRetryDelay, Timeout.InfiniteTimeSpan);
                    return;
                }

                retryScheduled = false;
                NetworkIdentity resolvedIdentity = currentIdentity ?? LastNoIdentity;

                // This compares all five values, so a change of SSID alone on the same adapter
                // still counts as a new identity.
                if (resolvedIdentity.Equals(lastReportedIdentity))
                {
                    return;
                }

                Logger.Info($"Network identity changed: adapter={resolvedIdentity.AdapterIndex}, " +
                    $"ssidChanged={!string.Equals(resolvedIdentity.Ssid, lastReportedIdentity?.Ssid, StringComparison.Ordinal)}");
                lastReportedIdentity = resolvedIdentity;
            }

            // The client is called after the lock is released, so a slow or failed IPC call cannot
            // hold syncRoot. A missing proxy means the notification is simply dropped.
            ISvcToUiCallbacks proxy = clientCallbackProvider.GetValue();
            proxy?.OnNetworkIdentityChanged();
        }

        private NetworkIdentity GetCurrentNetworkIdentity()
        {
            (IPAddress adapterIp, IPAddress gatewayIp, int adapterIndex, string adapterId) = networkInterfaceHelper.GetDefaultAdapterInformation();

            // A negative index from the helper means no default adapter. Returning null lets the
            // caller choose between retrying and reporting LastNoIdentity.
            if (adapterIndex < 0)
            {
                return null;
            }

            return new NetworkIdentity(
                adapterIndex,
                gatewayIp?.ToString() ?? string.Empty,
                adapterIp?.ToString() ?? string.Empty,
                adapterId ?? string.Empty,
                wifiScannerSvc.GetConnectedSsid() ?? string.Empty);
        }

        /// <summary>
        /// This is an immutable value with compiler-generated member-wise equality, which is what
        /// lets the monitor detect a change with a single Equals call. Null parts are stored as
        /// empty strings.
        /// </summary>
        private sealed record NetworkIdentity(int AdapterIndex, string AdapterIp, string GatewayIp, string AdapterId, string Ssid);
    }
}
