/*
 * Drives a WireGuard tunnel through a host control object and turns the host's asynchronous status
 * events into a per-attempt connection result and recovery signals. Each start takes a fresh
 * instance id, stamps it on the start arguments and replaces the completion source that
 * WaitForConnectionAsync hands out. OnHostStatus drops events tagged with an earlier attempt's id.
 * The tunnelRequested flag gates all event handling and is cleared by stop, by a failed start and
 * by non-recoverable errors.
 */
using NLog;
using RecoveryControl;
using Tunnel.HostControl;
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using DorlaTor.Core;
using DorlaTor.Core.Vpn;
using DorlaTor.Core.Ipc.Model;

namespace TunnelControl
{
    internal sealed class WireGuardTunnelController : TunnelServiceBase
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly ITunnelHostControl hostControl;
        private volatile IRecoveryController recoveryController;
        private volatile bool tunnelRequested = false;
        private volatile bool everConnected = false;
        /// <summary>
        /// Resolved at most once per attempt; the old source is completed with false before it is
        /// replaced, so earlier waiters do not hang.
        /// </summary>
        private volatile TaskCompletionSource<bool> connectionConfirmed;
        private long instanceSeq = 0;
        /// <summary>
        /// Read by the status handler on another thread, so it is written and read through
        /// Volatile.
        /// </summary>
        private long currentInstanceId = 0;

        public WireGuardTunnelController(ITunnelHostControl manager) {
            hostControl = manager ?? throw new ArgumentNullException(nameof(manager));
            // Events can arrive before any start; while tunnelRequested is false they are ignored.
            hostControl.AddHostStatusHandler(OnHostStatus);
        }

        public void RegisterCallback(IRecoveryController callback) { recoveryController = callback; }

        public async Task<ConnectionErrorType> StartTunnelAsync(StartTunnelArgs args) {
            if ((args?.Config) == null) {
                logger.Error("WireGuard tunnel config is null; refusing to start the tunnel.");
                tunnelRequested = false;
                connectionConfirmed?.TrySetResult(false);
                return ConnectionErrorType.FailedInternal;
            }
            // After two starts the id is 2, so a late event tagged 1 is discarded in OnHostStatus.
            long instanceId = Interlocked.Increment(ref instanceSeq);
            Volatile.Write(ref currentInstanceId, instanceId);
            args.TunnelInstanceId = instanceId;
            // Reset so that a recoverable error before the first Connected event of this attempt
            // selects the fallback rather than a reconnect.
            everConnected = false;
            connectionConfirmed?.TrySetResult(false);
            // Asynchronous continuations keep waiters from running on the host's event thread that
            // calls TrySetResult.
            connectionConfirmed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Set before the host calls so that events raised while starting are not dropped.
            tunnelRequested = true;
            try {
                await hostControl.Start(CancellationToken.None);
                await hostControl.StartTunnelAsync(args);
                return ConnectionErrorType.None;
            } catch (Exception ex) {
                tunnelRequested = false;
                connectionConfirmed.TrySetResult(false);
                logger.Error(ex, "Failed to start the WireGuard tunnel via VpnHost");
                return ConnectionErrorType.FailedInternal;
            }
        }

        public Task<bool> WaitForConnectionAsync()
        {
            // Before any start there is no source, and the result is false at once.
            return connectionConfirmed?.Task
              ?? Task.FromResult(false);
        }

        public async Task StopTunnelAsync() {
            // Cleared first so that status events raised during the restart are ignored.
            tunnelRequested = false;
            connectionConfirmed?.TrySetResult(false);
            try {
                await hostControl.RestartAsync();
            } catch (Exception ex) {
                logger.Error(ex, "Failed to stop the WireGuard tunnel via VpnHost");
            }
        }

        public INetworkAdapter FindTunnelAdapter() {
            // Picks the first adapter whose Id matches the WireGuard GUID, or null if none
            // matches.
            INetworkAdapter adapter = NetworkInterfaceHelper.GetInterface(allNics => allNics.FirstOrDefault(IsTunnelAdapter), retries => $"All {retries} retries failed while enumerating adapters for the WireGuard tunnel {DorlaTorProcess.WireGuardAdapterGuid:B}", 10);
            if (adapter == null) {
                logger.Warn($"No adapter with the WireGuard tunnel identity {DorlaTorProcess.WireGuardAdapterGuid:B}");
            }
            return adapter;
        }

        internal static bool IsTunnelAdapter(INetworkAdapter adapter)
            => adapter != null && Guid.TryParse(adapter.Id, out Guid id) && id == DorlaTorProcess.WireGuardAdapterGuid;

        private void OnHostStatus(object sender, VpnHostStatusEvent status)
        {
            if (status.Protocol != ProtocolType.WireGuard || !tunnelRequested)
            {
                return;
            }
            long current = Volatile.Read(ref currentInstanceId);
            // Events without an instance id are treated as belonging to the current attempt.
            if (status.TunnelInstanceId.HasValue && status.TunnelInstanceId.Value != current)
            {
                logger.Info($"Ignoring status for stale attempt {status.TunnelInstanceId} (current {current})");
                return;
            }

            if (status.State == VPNConnectionState.Connected)
            {
                everConnected = true;
                connectionConfirmed?.TrySetResult(true);
                // Re-read because another thread may have cleared the flag since the check above.
                if (tunnelRequested)
                { recoveryController?.NotifyHandshakeReceived(); }
                return;
            }

            if (status.Error != null)
            {
                connectionConfirmed?.TrySetResult(false);
                if (!status.Recoverable)
                {
                    logger.Error($"VpnHost reported non-recoverable error {status.Error}; failing the connect attempt");
                    tunnelRequested = false;
                    return;
                }
                if (tunnelRequested)
                {
                    logger.Info($"VpnHost reported recoverable error {status.Error}; everReachedConnected={everConnected} -> {(everConnected ? "reconnect" : "fallback to restricted")}");
                    // True when this attempt has been connected (reconnect), false when it never
                    // was (fallback).
                    recoveryController?.SetEnabled(everConnected);
                }
            }
        }
    }
}
