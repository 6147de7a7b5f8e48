/*
 * Handles the VpnHost RPC calls by caching protocol instances, tracking one active protocol plus
 * the cancellation source for its connect, and relaying protocol status changes to the events hub.
 * StartTunnel first resolves or creates the protocol, then swaps the active protocol and
 * cancellation source under protocolLock. It then disconnects the previous protocol if it is a
 * different instance, and connects the new one outside the lock. StopTunnel clears the same state
 * and disconnects, and Dispose cancels and disposes every cached protocol. Shutdown runs the
 * supplied delegate on the thread pool so the RPC returns at once.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Zenrora.CrossSolution.Logging;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Vpn;
using Vpn.Protocols;

namespace VpnHostService
{
    /// <summary>
    /// Implements the VpnHost RPC contract. Owns one <see cref="IVpnProtocol"/> per requested
    /// protocol, forwards every protocol status change to the events hub, and triggers shutdown
    /// when asked to over IPC.
    /// </summary>
    internal sealed class VpnHostServer : IVpnHostSvc, IDisposable
    {
        private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

        private readonly IVpnHostEventsHub events;
        private readonly IVpnProtocolFactory factory;

        // keyed by protocol
        private readonly Dictionary<ProtocolType, IVpnProtocol> protocols = new();
        /// <summary>
        /// Guards protocols, activeProtocol and tunnelCts; every ConnectAsync and DisconnectAsync
        /// await runs outside it, so the lock is never held across I/O.
        /// </summary>
        private readonly object protocolLock = new();
        private readonly Action requestShutdown;

        /// <summary>
        /// The protocol from the latest StartTunnel, or null after StopTunnel.
        /// </summary>
        private IVpnProtocol? activeProtocol;
        /// <summary>
        /// Replaced on every StartTunnel, so a newer start cancels the token that an earlier,
        /// still-running ConnectAsync holds.
        /// </summary>
        private CancellationTokenSource? tunnelCts;
        private bool disposed;

        public VpnHostServer(IVpnHostEventsHub events, IVpnProtocolFactory factory, Action requestShutdown)
        {
            this.events = events ?? throw new ArgumentNullException(nameof(events));
            this.factory = factory ?? throw new ArgumentNullException(nameof(factory));
            this.requestShutdown = requestShutdown ?? throw new ArgumentNullException(nameof(requestShutdown));
        }

        /// <summary>
        /// Resolves (and lazily creates) the protocol implementation behind <paramref name="protocol"/>,
        /// wiring its status events into the events hub.
        /// </summary>
        private IVpnProtocol? GetOrCreateProtocol(ProtocolType protocol)
        {
            // Creation happens inside the lock, so two concurrent requests for the same protocol
            // cannot both create an instance and both subscribe to it.
            lock (protocolLock)
            {
                if (protocols.TryGetValue(protocol, out var existing))
                {
                    return existing;
                }

                IVpnProtocol created;
                try
                {
                    created = factory.CreateProtocol(protocol);
                }
                catch (Exception ex)
                {
                    // A throwing factory is treated like an unsupported protocol, and because
                    // nothing is cached, the next request tries to create it again.
                    Log.Error(ex, $"Failed to create the {protocol} protocol");
                    return null;
                }

                if (created is null)
                {
                    return null;
                }

                // Subscribes only at creation, since cached instances return earlier, so each
                // instance forwards each status change once; Dispose removes this handler.
                created.StatusChanged += OnProtocolStatusChanged;
                protocols[protocol] = created;
                return created;
            }
        }

        public async Task StartTunnel(StartTunnelArgs args)
        {
            ArgumentNullException.ThrowIfNull(args, nameof(args));

            var protocolType = args.Protocol;
            Log.Info($"StartTunnel requested for protocol {protocolType}");

            var protocol = GetOrCreateProtocol(protocolType);
            if (protocol is null)
            {
                Log.Error($"No VPN protocol implementation registered for {protocolType}");
                // Without a protocol nothing else would raise a status, so this event carries the
                // request's TunnelInstanceId and reports the failure as Disconnected/Unexpected.
                await ReportEvent(new VpnHostStatusEvent
                {
                    Protocol = protocolType,
                    State = VPNConnectionState.Disconnected,
                    Error = ConnectionErrorType.Unexpected,
                    TunnelInstanceId = args.TunnelInstanceId,
                });
                return;
            }

            CancellationToken token;
            IVpnProtocol? previous;
            lock (protocolLock)
            {
                // Cancelling before replacing means a connect still pending from an earlier start
                // sees its token cancelled.
                tunnelCts?.Cancel();
                tunnelCts?.Dispose();
                tunnelCts = new CancellationTokenSource();
                previous = activeProtocol;
                activeProtocol = protocol;
                token = tunnelCts.Token;
            }

            // If the same instance is started again, there is no disconnect and ConnectAsync is
            // called on it again with the new token; a different previous protocol is disconnected
            // first.
            if (previous is not null && !ReferenceEquals(previous, protocol))
            {
                try
                {
                    await previous.DisconnectAsync();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Disconnecting the previous tunnel failed");
                }
            }

            try
            {
                // Failures are logged and swallowed, so the RPC completes normally even when
                // connecting fails.
                await protocol.ConnectAsync(args.Config, args.TunnelInstanceId, token);
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"StartTunnel for {protocolType} failed");
            }
        }

        public async Task StopTunnel()
        {
            Log.Info("StopTunnel requested");

            IVpnProtocol? protocol;
            lock (protocolLock)
            {
                // The pending connect is cancelled before the disconnect; a second StopTunnel
                // finds activeProtocol null and returns early.
                tunnelCts?.Cancel();
                tunnelCts?.Dispose();
                tunnelCts = null;
                protocol = activeProtocol;
                activeProtocol = null;
            }

            if (protocol is null)
            {
                return;
            }

            try
            {
                await protocol.DisconnectAsync();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "StopTunnel failed");
            }
        }

        public Task SetLogSeverity(string severity)
        {
            // An invalid value leaves the level unchanged and still completes successfully.
            if (!NLogSettingsApplier.IsValidSeverity(severity))
            {
                Log.Warn("Ignoring invalid log severity; keeping the current level");
                return Task.CompletedTask;
            }

            Log.Info("Log level set to " + severity);
            NLogSettingsApplier.SetMinimumLevel(NLog.LogManager.Configuration, severity);
            // Needed so loggers that already exist, such as the static Log, pick up the new
            // minimum level.
            NLog.LogManager.ReconfigExistingLoggers();
            return Task.CompletedTask;
        }

        public Task Shutdown()
        {
            Log.Info("Shutdown requested over IPC");
            // Fire-and-forget request so the RPC reply isn't blocked on teardown.
            _ = Task.Run(RequestShutdownSafely);
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Repeated calls return here, so protocols are disposed and unsubscribed once.
            if (disposed)
            {
                return;
            }

            disposed = true;

            lock (protocolLock)
            {
                tunnelCts?.Cancel();
                foreach (var entry in protocols)
                {
                    // Unsubscribing first keeps events raised during the protocol's own Dispose
                    // from reaching the hub.
                    entry.Value.StatusChanged -= OnProtocolStatusChanged;
                    try
                    {
                        entry.Value.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Log.Warn(ex, "VpnHost protocol dispose failed");
                    }
                }

                tunnelCts?.Dispose();
                tunnelCts = null;
            }
        }

        private void OnProtocolStatusChanged(object? sender, StatusEvent status)
        {
            // The sender supplies the ProtocolType, so events from other senders cannot be
            // attributed and are dropped.
            if (sender is not IVpnProtocol protocol)
            {
                Log.Warn("Ignoring status event from unexpected sender " + sender?.GetType().Name);
                return;
            }

            // The discarded task is already complete because ReportEvent runs synchronously.
            _ = ReportEvent(new VpnHostStatusEvent
            {
                Protocol = protocol.ProtocolType,
                State = MapState(status.State),
                Error = status.Error,
                Recoverable = status.Recoverable,
                LastHandshakeTime = status.LastHandshakeTime,
                AdapterLuid = status.AdapterLuid,
                TunnelInstanceId = status.TunnelInstanceId,
            });
        }

        private Task ReportEvent(VpnHostStatusEvent statusEvent)
        {
            try
            {
                // Hub exceptions are logged here instead of propagating into the protocol's event
                // raise or into StartTunnel.
                events.ReportEvent(statusEvent);
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Failed to report VpnHost event {statusEvent?.State}");
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Any state not listed, including ones added later to VpnState, maps to Disconnected.
        /// </summary>
        private static VPNConnectionState MapState(VpnState state) => state switch
        {
            VpnState.Connecting => VPNConnectionState.Connecting,
            VpnState.Disconnecting => VPNConnectionState.Disconnecting,
            VpnState.Connected => VPNConnectionState.Connected,
            VpnState.Reconnecting => VPNConnectionState.Reconnecting,
            _ => VPNConnectionState.Disconnected,
        };

        private void RequestShutdownSafely()
        {
            try
            {
                // Exceptions are caught here because this runs inside Task.Run and no caller
                // observes that task.
                requestShutdown();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Shutdown invocation failed");
            }
        }
    }
}
