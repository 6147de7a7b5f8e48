/*
 * Keeps generated gRPC clients for an agent events service and a health service on one pair of
 * certificate-bound connections, and rebuilds both whenever the device context reports refreshed
 * certificates. PublishEvent must be called once before anything else. It stores the context,
 * subscribes to its refresh event and calls Flush. Flush builds and validates a new pair of
 * connections under channelLock, publishes new clients, retires the old channels after a short
 * grace period and then raises the connection-changed handlers. Every Send method reads the
 * current events client, links the caller's token with the disposal token and applies a default
 * deadline. Dispose stops refresh handling, cancels that token and releases the live channels,
 * after which clients read as null.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using Grpc.Net.Client;
using NLog;
using DeviceState;
using YarkonClient;
using YarkonConnector;
using Com.EVBEZO.Yarkon.Agent.Events;
using Com.EVBEZO.Yarkon.Common;
using Com.EVBEZO.Yarkon.Agent.Events.Security.Events;
using Com.EVBEZO.Yarkon.Agent.Health;
using DorlaTor.Core.Extensions;
using StatusCode = Grpc.Core.StatusCode;

namespace Yarkon.Agent.Client
{
    /// <summary>
    /// Wrapper class for YarkonAgentService gRPC client that handles connection management,
    /// automatic reconnection on certificate refresh, and authenticated call execution.
    /// </summary>
    public class YarkonAgentClientWrapper : AgentEvents.Publishing.IAgentEventPublisher, IDisposable
    {
        /// <summary>
        /// Channels replaced by Flush are disposed only after this delay, so calls that already
        /// picked up the previous client get up to 5 seconds to finish. Shutdown cuts the wait
        /// short through disposeToken.
        /// </summary>
        private static readonly TimeSpan NewChannelGracePeriod = TimeSpan.FromSeconds(5);

        // Deadline applied when the caller gives none.
        private static readonly TimeSpan DefaultCallDeadline = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Assigned once by PublishEvent and never cleared. Being non-null is what
        /// EnsureInitialized treats as initialized, and its Certificates feed every connection
        /// Flush builds.
        /// </summary>
        private IDeviceContextState? context;
        /// <summary>
        /// Published last by Flush and read without the lock by ActiveClient and GetIsConnected. It
        /// is volatile so other threads see the newest reference. Null means no successful Flush
        /// yet, or Dispose has run.
        /// </summary>
        private volatile Com.EVBEZO.Yarkon.Agent.Events.YarkonAgentService.YarkonAgentServiceClient? eventsClient;
        /// <summary>
        /// Health client bound to the events connection's channel, unlike currentHealthClient,
        /// which sits on the health connector's channel. CheckHealth reads this one.
        /// </summary>
        private volatile Com.EVBEZO.Yarkon.Agent.Health.HealthService.HealthServiceClient? eventsHealthClient;
        /// <summary>
        /// Cancelled and disposed in Dispose. Its token is linked into every outgoing call and ends
        /// the grace delay in CloseChannelAsync.
        /// </summary>
        private readonly CancellationTokenSource disposeCts;
        /// <summary>
        /// Cached in the constructor because reading Token from a disposed CancellationTokenSource
        /// throws ObjectDisposedException. The cached struct stays usable and reports cancelled
        /// after Dispose.
        /// </summary>
        private readonly CancellationToken disposeToken;
        /// <summary>
        /// Set first in Dispose and checked by the refresh handler, the background reconnect, Flush
        /// (inside the lock) and CloseChannelAsync, so no new channel is created once shutdown
        /// starts.
        /// </summary>
        private volatile bool disposed;
        /// <summary>
        /// Health client on the health connector's channel, returned by GetHealthClient. Flush
        /// replaces it on each successful rebuild and Dispose sets it to null.
        /// </summary>
        private Com.EVBEZO.Yarkon.Agent.Health.HealthService.HealthServiceClient? currentHealthClient;
        /// <summary>
        /// Serializes Flush's build-and-swap with Dispose's clearing. Dispose sets disposed before
        /// taking the lock, and Flush re-checks disposed after acquiring it. So either Flush
        /// publishes first and Dispose then clears, or Flush sees disposed and builds nothing.
        /// </summary>
        private readonly object channelLock;
        /// <summary>
        /// Protected so a subclass overriding the virtual Flush logs through the same class logger.
        /// </summary>
        protected readonly NLog.Logger logger;

        // Per-connection channel state: rebuilt together on a cert-refresh rotation.
        private YarkonGrpcClient? eventsConnection;
        /// <summary>
        /// Together with eventsConnection this is the installed connection pair. Flush swaps both
        /// in one locked step, and their Channel values are what Flush schedules for closing and
        /// Dispose releases.
        /// </summary>
        private YarkonGrpcConnector? healthConnection;

        /// <summary>
        /// Backing delegate for AddConnectionHandler and RemoveConnectionHandler. It is invoked
        /// once after each successful Flush, outside channelLock.
        /// </summary>
        private EventHandler? connectionChanged;

        /// <summary>
        /// Returns whatever Flush last published, or anything assigned through the public setter.
        /// It is null before the first successful Flush and after Dispose.
        /// </summary>
        public Com.EVBEZO.Yarkon.Agent.Health.HealthService.HealthServiceClient? GetHealthClient()
        {
            return currentHealthClient;
        }

        /// <summary>
        /// Write-only. Flush and Dispose assign it under channelLock. An outside assignment holds
        /// only until the next successful Flush or Dispose overwrites it.
        /// </summary>
        public Com.EVBEZO.Yarkon.Agent.Health.HealthService.HealthServiceClient? CurrentHealthClient
        {
            set { currentHealthClient = value; }
        }

        /// <summary>
        /// Throws InvalidOperationException before PublishEvent. Otherwise it asks the currently
        /// installed health connector for options, so the result follows whichever connection pair
        /// Flush last swapped in.
        /// </summary>
        public CallOptions GetCallOptions()
        {
            EnsureInitialized();
            return HealthConnection!.CreateCallOptions();
        }

        /// <summary>
        /// Plain accessor over eventsConnection; the swap logic lives in Flush and Dispose, not
        /// here.
        /// </summary>
        private YarkonGrpcClient? EventsConnection
        {
            get { return eventsConnection; }
            set { eventsConnection = value; }
        }

        private YarkonGrpcConnector? HealthConnection
        {
            get { return healthConnection; }
            set { healthConnection = value; }
        }

        /// <summary>
        /// Lock-free add. The loop reads the field, combines it with the new handler and installs
        /// the result with CompareExchange only if the field is still the value it read. Example:
        /// the field holds A and two threads add B and C. One thread installs A+B. The other's
        /// compare fails and returns A+B, so it loops and installs A+B+C.
        /// </summary>
        public void AddConnectionHandler(EventHandler value)
        {
            EventHandler? previousValue;
            EventHandler? currentValue = connectionChanged;
            do
            {
                previousValue = currentValue;
                // When no handler is registered yet, previousValue is null and Delegate.Combine
                // returns value itself.
                EventHandler updated = (EventHandler)Delegate.Combine(previousValue, value);
                currentValue = Interlocked.CompareExchange(ref connectionChanged, updated, previousValue);
            } while (currentValue != previousValue);
        }

        /// <summary>
        /// Same compare-and-retry loop as AddConnectionHandler. Delegate.Remove drops the last
        /// occurrence of value from the invocation list. Removing the only handler leaves null, and
        /// removing one that is absent rewrites the same list unchanged.
        /// </summary>
        public void RemoveConnectionHandler(EventHandler value)
        {
            EventHandler? previousValue;
            EventHandler? currentValue = connectionChanged;
            do
            {
                previousValue = currentValue;
                EventHandler? updated = (EventHandler?)Delegate.Remove(previousValue, value);
                currentValue = Interlocked.CompareExchange(ref connectionChanged, updated, previousValue);
            } while (currentValue != previousValue);
        }

        /// <summary>
        /// Reports only whether an events client has been published. It is true after a successful
        /// Flush and false before one and after Dispose. No network check is made.
        /// </summary>
        public bool GetIsConnected()
        {
            return eventsClient != null;
        }

        /// <summary>
        /// Builds no channels. Calls fail until PublishEvent supplies a context and its Flush
        /// succeeds.
        /// </summary>
        public YarkonAgentClientWrapper()
        {
            disposeCts = new CancellationTokenSource();
            channelLock = new object();
            logger = LogManager.GetCurrentClassLogger();
            disposeToken = disposeCts.Token;
        }

        /// <summary>
        /// Initializes the wrapper with a service context for certificate refresh support.
        /// Should be called before making any calls.
        /// </summary>
        /// <param name="serviceContext">The service context containing certificate information.</param>
        public void PublishEvent(IDeviceContextState serviceContext)
        {
            // Checked before any state changes, so a null argument leaves the wrapper
            // uninitialized and callable again.
            if (serviceContext == null)
                throw new ArgumentNullException(nameof(serviceContext));
            // A second call is rejected. This keeps context fixed and the refresh handler
            // subscribed exactly once.
            if (context != null)
                throw new InvalidOperationException("YarkonAgentServiceClientWrapper is already initialized.");

            context = serviceContext;
            // CreateChannel is not called on these connections here. Flush below builds its own
            // pair, swaps it in, and hands these connections' Channel values (if any) to
            // CloseChannelAsync.
            EventsConnection = new YarkonGrpcClient(context.Certificates);
            HealthConnection = new YarkonGrpcConnector(context.Certificates);

            // Subscribing before the first Flush means a refresh raised during that build still
            // queues a rebuild, which waits on channelLock and then runs.
            context.OnCertificatesRefreshed += HandleCertificatesRefreshed;

            // If either new channel comes back missing, Flush returns without publishing. Sends
            // then throw Unavailable until a later refresh or explicit Flush succeeds.
            Flush(); // Initial channel creation
        }

        /// <summary>
        /// Checks only that PublishEvent ran, not whether Dispose has.
        /// </summary>
        private void EnsureInitialized()
        {
            if (context == null)
                throw new InvalidOperationException("YarkonAgentServiceClientWrapper has not been initialized. Call Initialize first.");
        }

        // Snapshot the live client; fails fast while no channel exists.
        private Com.EVBEZO.Yarkon.Agent.Events.YarkonAgentService.YarkonAgentServiceClient ActiveClient
        {
            get
            {
                // Copied into a local so the null check and the returned reference are the same
                // object, even if Flush or Dispose replaces the field at that moment.
                Com.EVBEZO.Yarkon.Agent.Events.YarkonAgentService.YarkonAgentServiceClient? client = eventsClient;
                // Surfaced as an RpcException with Unavailable status, so callers handle a missing
                // channel the same way as a transport outage.
                if (client == null)
                    throw new RpcException(new Status(StatusCode.Unavailable, "Yarkon channel not yet available"));
                return client;
            }
        }

        // Rebuild on a background task; skipped once disposed.
        #pragma warning disable IDE0060 // event delegate signature (sender, e)
        private void HandleCertificatesRefreshed(object? sender, EventArgs _e)
        {
            // Runs on whatever thread raises the context's refresh event.
            if (disposed) return;
            // Offloaded so the event raiser is not blocked by channel creation or by waiting on
            // channelLock. The task is discarded, and ReconnectAfterCertificateRefresh catches its
            // own exceptions, so nothing goes unobserved.
            _ = Task.Run(ReconnectAfterCertificateRefresh);
        }
        #pragma warning restore IDE0060

        private void ReconnectAfterCertificateRefresh()
        {
            // Checked again because Dispose may run between scheduling this task and its start.
            if (disposed) return;

            try
            {
                // On success, Flush also raises the connection-changed handlers on this pool
                // thread.
                Flush();
            }
            catch (Exception ex)
            {
                // Any exception from Flush, including one thrown by a connection-changed handler,
                // ends here. The previously published clients remain in use.
                logger.Warn(ex, "Failed to reconnect Yarkon channel after cert refresh");
            }
        }

        /// <inheritdoc />
        public virtual void Flush()
        {
            // Throws before PublishEvent, so the context! below is never null.
            EnsureInitialized();
            // Set only after the swap, so handlers are raised after the lock is released and only
            // when new clients were actually published.
            bool changed = false;

            lock (channelLock)
            {
                // Never create a client against a disposed wrapper / cancelled token at shutdown.
                if (disposed) return;

                // Build both candidates under the current chain and validate together
                // before swapping, so the two clients never end up on different certs.
                var candidate = new YarkonGrpcClient(context!.Certificates);
                // Both candidates read context.Certificates at nearly the same moment. A refresh
                // landing between the two reads triggers another Flush, which waits on this lock
                // and then rebuilds both again.
                var candidateHealth = new YarkonGrpcConnector(context.Certificates);

                // Channels are created on both candidates before either is checked, so one failed
                // side rejects the whole pair.
                candidate.CreateChannel();
                candidateHealth.CreateChannel();

                if (candidate.IsChannelMissing() || candidateHealth.IsChannelMissing())
                {
                    // Dispose whichever candidate channel(s) were built here, leaving the current channel state intact.
                    try { candidate.Channel?.Dispose(); } catch (Exception ex) { logger.Warn(ex, "Error disposing failed Yarkon events channel"); }
                    try { candidateHealth.Channel?.Dispose(); } catch (Exception ex) { logger.Warn(ex, "Error disposing failed Yarkon health channel"); }
                    // The installed connections and published clients are untouched, and changed
                    // stays false, so no handlers are raised.
                    logger.Info("Yarkon channel rebuild deferred; existing channel state preserved.");
                    return;
                }

                // Keep live clients usable until the replacements are published.
                var oldEventsChannel = EventsConnection?.Channel;
                var oldHealthChannel = HealthConnection?.Channel;

                // Order matters. Old channels are captured first, then the connection pair is
                // replaced, then the clients are rebuilt, and the old channels are closed last.
                // Readers therefore always find a client bound to a channel that is still open.
                EventsConnection = candidate;
                HealthConnection = candidateHealth;
                // Two health clients are built: this one on the health connector's channel for
                // GetHealthClient, and the next on the events channel for CheckHealth.
                CurrentHealthClient = new Com.EVBEZO.Yarkon.Agent.Health.HealthService.HealthServiceClient(candidateHealth.Channel);
                eventsHealthClient = new Com.EVBEZO.Yarkon.Agent.Health.HealthService.HealthServiceClient(candidate.Channel);
                // From this assignment on, ActiveClient hands out the new client. Calls already
                // holding the old client keep running on its channel during the grace period.
                eventsClient = new Com.EVBEZO.Yarkon.Agent.Events.YarkonAgentService.YarkonAgentServiceClient(candidate.Channel);
                changed = true;
                // The close tasks are discarded. CloseChannelAsync returns at its first await, so
                // the lock is not held for the 5-second delay. On the first Flush these channels
                // come from the connections made in PublishEvent.
                _ = CloseChannelAsync(oldEventsChannel, "Yarkon events");
                _ = CloseChannelAsync(oldHealthChannel, "Yarkon health");
                logger.Info("Created gRPC connection to Yarkon");
            }

            // Raised outside channelLock so a handler can call Flush or query the wrapper without
            // deadlocking.
            if (changed)
            {
                // Snapshot into a local so a concurrent RemoveConnectionHandler cannot null the
                // field between the check and the invoke. Handlers run synchronously on the
                // calling thread, and an exception from one propagates out of Flush.
                EventHandler? handler = connectionChanged;
                handler?.Invoke(this, EventArgs.Empty);
            }
        }

        private async Task CloseChannelAsync(GrpcChannel? channel, string channelName)
        {
            // A connection that never created a channel passes null here, and there is nothing to
            // release.
            if (channel == null) return;

            // Once shutdown has started, the channel is disposed immediately with no grace period,
            // and any disposal error is ignored.
            if (disposed)
            {
                try { channel.Dispose(); } catch { }
                return;
            }

            try
            {
                // ConfigureAwait(false) resumes on a pool thread. If Dispose has already cancelled
                // disposeToken, the delay ends at once with a cancellation exception, which the
                // next handler turns into an immediate dispose.
                await Task.Delay(NewChannelGracePeriod, disposeToken).ConfigureAwait(false);
                channel.Dispose();
            }
            catch (OperationCanceledException)
            {
                // the wrapper is shutting down; the recycled channel must still be released
                try { channel.Dispose(); } catch { }
            }
            catch (Exception ex)
            {
                // Reached when channel.Dispose itself throws after the delay. The error is logged
                // and the channel is not retried.
                logger.Warn(ex, "Error shutting down old {ChannelName} channel", channelName);
            }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Later calls return immediately because every release step below runs only on the
            // first call.
            if (disposed) return;
            // Set before the lock so refresh handlers, background reconnects and any Flush waiting
            // on channelLock see it and stop before building anything.
            disposed = true;

            // Null only if PublishEvent never ran, in which case there is no subscription to
            // remove.
            if (context != null)
                context.OnCertificatesRefreshed -= HandleCertificatesRefreshed;

            // Cancel in-flight work before the channels are disposed.
            try { disposeCts.Cancel(); } catch { }
            // Disposed right after Cancel. Work that already holds the cached disposeToken still
            // observes the cancellation.
            try { disposeCts.Dispose(); } catch { }

            // Channels are captured under the lock but disposed after it is released, so slow
            // disposal does not block a Flush waiting on channelLock.
            GrpcChannel? liveChannel = null;
            GrpcChannel? liveHealthChannel = null;
            lock (channelLock)
            {
                // These are the channels of the currently installed pair. Channels retired by
                // earlier Flush calls are released by their own CloseChannelAsync tasks, whose
                // delays the cancelled token ends early.
                liveChannel = EventsConnection?.Channel;
                liveHealthChannel = HealthConnection?.Channel;
                EventsConnection = null;
                HealthConnection = null;
                // Once cleared, ActiveClient and CheckHealth throw Unavailable and GetIsConnected
                // returns false.
                eventsClient = null;
                CurrentHealthClient = null;
                eventsHealthClient = null;
            }

            // Each channel is disposed in its own try, so a failure on the events channel still
            // lets the health channel be released.
            try { liveChannel?.Dispose(); }
            catch (Exception ex) { logger.Warn(ex, "Error disposing live Yarkon events channel during shutdown"); }
            try { liveHealthChannel?.Dispose(); }
            catch (Exception ex) { logger.Warn(ex, "Error disposing live Yarkon health channel during shutdown"); }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the TrafficSwgUrlBlockEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendTrafficUrlBlock(Com.EVBEZO.Yarkon.Agent.Events.TrafficSwgUrlBlock payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            // Pattern shared by every Send method. The caller's token is linked with the disposal
            // token, options are built, and the current events client makes one blocking call. The
            // using disposes the linked source when the call returns or throws.
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                // ActiveClient is evaluated before BuildCallOptions, because C# evaluates the
                // receiver before the arguments. With no channel, the Unavailable exception is
                // thrown first, and the using still disposes the linked source. The explicit cast
                // uses LinkedCancellation's conversion to CancellationToken.
                return ActiveClient.SendTrafficSwgUrlBlockEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the SecurityEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendSecurityEvent2(Com.EVBEZO.Yarkon.Agent.Events.SecurityEvent payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            // ActiveClient is read once per call. If Flush swaps clients mid-call, this call
            // finishes on the old channel, which stays open for the 5-second grace period.
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                // Headers pass through unchanged, and null sends no extra metadata on top of
                // whatever the channel adds.
                return ActiveClient.SendSecurityEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the AgentSecurityEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendAgentSecurityEvent2(Com.EVBEZO.Yarkon.Agent.Events.Security.Events.AgentSecurityEvent payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            // With no deadline given, ToDeadline picks current UTC time plus 60 seconds at the
            // moment the options are built. Example: a call starting at 10:00:00 UTC gets 10:01:00
            // UTC.
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                // Returns the server's YarkonReply. A failed call surfaces as the client's
                // exception, with no retry or reconnect attempted here.
                return ActiveClient.SendAgentSecurityEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the TrafficSwgUrlWarnEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendTrafficUrlWarn(Com.EVBEZO.Yarkon.Agent.Events.TrafficSwgUrlWarn payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                // A caller-supplied deadline is passed through unchanged, so its DateTime kind and
                // value are the caller's choice.
                return ActiveClient.SendTrafficSwgUrlWarnEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the NetworkChooseNetworkEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendNetworkChooseNetwork(Com.EVBEZO.Yarkon.Agent.Events.NetworkChooseNetwork payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                // If Dispose runs while this call is in flight, the cancelled disposal token
                // reaches the call through the linked token and ends it.
                return ActiveClient.SendNetworkChooseNetworkEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the NetworkConnectSuccessEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendNetworkConnectSuccess(Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectSuccess payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                // Cancelling the caller's token cancels only this call. The disposal token is
                // shared by all calls, and the link lets either one stop it.
                return ActiveClient.SendNetworkConnectSuccessEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the NetworkConnectUserInitiatedEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendNetworkConnectUserInitiated(Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectUserInitiated payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                // Blocks the calling thread until the reply arrives, the deadline passes or a
                // token is cancelled. No async variant is offered by this wrapper.
                return ActiveClient.SendNetworkConnectUserInitiatedEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the NetworkConnectAppInitiatedEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendNetworkConnectAppInitiated(Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectAppInitiated payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                return ActiveClient.SendNetworkConnectAppInitiatedEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the NetworkConnectFailureEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendNetworkConnectFailure(Com.EVBEZO.Yarkon.Agent.Events.NetworkConnectFailure payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                // Works only after PublishEvent and a successful Flush. Before that, ActiveClient
                // throws Unavailable without touching the network.
                return ActiveClient.SendNetworkConnectFailureEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the NetworkDisconnectUserInitiatedEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendNetworkDisconnectUserInitiated(Com.EVBEZO.Yarkon.Agent.Events.NetworkDisconnectUserInitiated payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                return ActiveClient.SendNetworkDisconnectUserInitiatedEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the NetworkPingEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendNetworkPing(Com.EVBEZO.Yarkon.Agent.Events.NetworkPing payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                // Goes through the same events client as every other event here. No separate
                // channel or client is used for pings.
                return ActiveClient.SendNetworkPingEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the SdpLoginEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendSdpLogin(Com.EVBEZO.Yarkon.Agent.Events.SdpLogin payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                // Certificate refreshes are transparent here: after a rebuild, the next call reads
                // the new client through ActiveClient.
                return ActiveClient.SendSdpLoginEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the SdpLoginSuccessEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendSdpLoginSuccess(Com.EVBEZO.Yarkon.Agent.Events.SdpLoginSuccess payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                return ActiveClient.SendSdpLoginSuccessEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the SdpLoginFailedEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendSdpLoginFailed(Com.EVBEZO.Yarkon.Agent.Events.SdpLoginFailed payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                return ActiveClient.SendSdpLoginFailedEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the SdpSocketDroppedEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendSdpSocketDropped(Com.EVBEZO.Yarkon.Agent.Events.SdpSocketDropped payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                // No payload validation happens in the wrapper. The payload goes straight to the
                // generated client.
                return ActiveClient.SendSdpSocketDroppedEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the DeviceRegisterEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendDeviceRegister(Com.EVBEZO.Yarkon.Agent.Events.DeviceRegister payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                return ActiveClient.SendDeviceRegisterEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the DeviceRegisterFailedEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendDeviceRegisterFailed(Com.EVBEZO.Yarkon.Agent.Events.DeviceRegisterFailed payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                return ActiveClient.SendDeviceRegisterFailedEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the DeviceRegisterSuccessEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendDeviceRegisterSuccess(Com.EVBEZO.Yarkon.Agent.Events.DeviceRegisterSuccess payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                // Each call builds its own linked token and options, so concurrent calls on
                // different threads share nothing except the client and disposal token.
                return ActiveClient.SendDeviceRegisterSuccessEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the SystemAwakeEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendSystemAwake(Com.EVBEZO.Yarkon.Agent.Events.SystemAwake payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                return ActiveClient.SendSystemAwakeEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the SettingsGeneralDisableNotificationsEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendSettingsDisableNotifications(Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableNotifications payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                return ActiveClient.SendSettingsGeneralDisableNotificationsEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the SettingsGeneralEnableNotificationsEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendSettingsEnableNotifications(Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableNotifications payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                return ActiveClient.SendSettingsGeneralEnableNotificationsEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the SettingsNetworkDisableAlwaysOnEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendSettingsDisableAlwaysOn(Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkDisableAlwaysOn payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                // Same pattern: if the connection pair was rebuilt, this call uses whichever
                // events client Flush published last.
                return ActiveClient.SendSettingsNetworkDisableAlwaysOnEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the SettingsNetworkEnableTrustedNetworksEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendSettingsEnableTrustedNetworks(Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkEnableTrustedNetworks payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                return ActiveClient.SendSettingsNetworkEnableTrustedNetworksEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the SettingsNetworkTrustedNetworkAddedEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendTrustedNetworkAdded(Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkTrustedNetworkAdded payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                return ActiveClient.SendSettingsNetworkTrustedNetworkAddedEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the SettingsNetworkTrustedNetworkRemovedEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendTrustedNetworkRemoved(Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkTrustedNetworkRemoved payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                return ActiveClient.SendSettingsNetworkTrustedNetworkRemovedEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the WorkspaceLogoutEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendWorkspaceLogout(Com.EVBEZO.Yarkon.Agent.Events.WorkspaceLogout payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                return ActiveClient.SendWorkspaceLogoutEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the SupportSupportRunTroubleshootingStartEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendTroubleshootingStarted(Com.EVBEZO.Yarkon.Agent.Events.SupportSupportRunTroubleshootingStart payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                // A default-deadline expiry after 60 seconds surfaces as the client's deadline
                // error. The wrapper does not translate it.
                return ActiveClient.SendSupportSupportRunTroubleshootingStartEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the SupportSupportRunTroubleshootingCompletedEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendTroubleshootingCompleted(Com.EVBEZO.Yarkon.Agent.Events.SupportSupportRunTroubleshootingCompleted payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                return ActiveClient.SendSupportSupportRunTroubleshootingCompletedEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the SupportSupportRunTroubleshootingFailedEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendTroubleshootingFailed(Com.EVBEZO.Yarkon.Agent.Events.SupportSupportRunTroubleshootingFailed payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                return ActiveClient.SendSupportSupportRunTroubleshootingFailedEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the SupportUserGuidesEnterEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendUserGuidesEntered(Com.EVBEZO.Yarkon.Agent.Events.SupportUserGuidesEnter payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                return ActiveClient.SendSupportUserGuidesEnterEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the TrafficMalwareProtectionInfectedPayloadEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendMalwareInfected(Com.EVBEZO.Yarkon.Agent.Events.TrafficMalwareProtectionInfectedPayload payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                return ActiveClient.SendTrafficMalwareProtectionInfectedPayloadEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the TrafficMalwareProtectionScanSkippedEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendMalwareScanSkipped(Com.EVBEZO.Yarkon.Agent.Events.TrafficMalwareProtectionScanSkipped payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                return ActiveClient.SendTrafficMalwareProtectionScanSkippedEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the SettingsNetworkDisableWifiSecurityEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendSettingsDisableWifiSecurity(Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkDisableWifiSecurity payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                // If the initial Flush was deferred because a channel was missing, this throws
                // Unavailable until a later Flush publishes clients.
                return ActiveClient.SendSettingsNetworkDisableWifiSecurityEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the SettingsNetworkEnableWifiSecurityEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendSettingsEnableWifiSecurity(Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkEnableWifiSecurity payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                return ActiveClient.SendSettingsNetworkEnableWifiSecurityEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the SettingsNetworkEnableAlwaysOnEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendSettingsEnableAlwaysOn(Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkEnableAlwaysOn payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                return ActiveClient.SendSettingsNetworkEnableAlwaysOnEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the SettingsProtocolsVpnChangedEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendSettingsVpnProtocolChanged(Com.EVBEZO.Yarkon.Agent.Events.SettingsProtocolsVpnChanged payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                return ActiveClient.SendSettingsProtocolsVpnChangedEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the SupportChatStartEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendSupportChatStarted(Com.EVBEZO.Yarkon.Agent.Events.SupportChatStart payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                return ActiveClient.SendSupportChatStartEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the NetworkDisconnectAppInitiatedEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendNetworkDisconnectAppInitiated(Com.EVBEZO.Yarkon.Agent.Events.NetworkDisconnectAppInitiated payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                return ActiveClient.SendNetworkDisconnectAppInitiatedEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the SystemSleepEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendSystemSleep(Com.EVBEZO.Yarkon.Agent.Events.SystemSleep payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                // Calls made after Dispose fail at ActiveClient with Unavailable, because Dispose
                // cleared eventsClient.
                return ActiveClient.SendSystemSleepEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the WorkspaceLaunchEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendWorkspaceLaunch(Com.EVBEZO.Yarkon.Agent.Events.WorkspaceLaunch payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                return ActiveClient.SendWorkspaceLaunchEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the SettingsGeneralDisableConnectOnLaunchEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendSettingsDisableConnectOnLaunch(Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralDisableConnectOnLaunch payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                return ActiveClient.SendSettingsGeneralDisableConnectOnLaunchEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the SettingsGeneralEnableConnectOnLaunchEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendSettingsEnableConnectOnLaunch(Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralEnableConnectOnLaunch payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                return ActiveClient.SendSettingsGeneralEnableConnectOnLaunchEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the SettingsNetworkDisableTrustedNetworksEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendSettingsDisableTrustedNetworks(Com.EVBEZO.Yarkon.Agent.Events.SettingsNetworkDisableTrustedNetworks payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                return ActiveClient.SendSettingsNetworkDisableTrustedNetworksEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the SettingsGeneralCheckForUpdatesEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendSettingsCheckForUpdates(Com.EVBEZO.Yarkon.Agent.Events.SettingsGeneralCheckForUpdates payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                // Options are built fresh on each call, so a default deadline is always measured
                // from this call's start, not from an earlier one.
                return ActiveClient.SendSettingsGeneralCheckForUpdatesEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the WorkspaceWebAuthSuccessEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendWorkspaceWebAuthSuccess(Com.EVBEZO.Yarkon.Agent.Events.WorkspaceWebAuthSuccess payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                return ActiveClient.SendWorkspaceWebAuthSuccessEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the BIGeneralEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendBiGeneralEvent(Com.EVBEZO.Yarkon.Agent.Events.BiGeneralEvent payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                return ActiveClient.SendBIGeneralEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the DeviceDpcFailedEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendDeviceDpcFailed(Com.EVBEZO.Yarkon.Agent.Events.DeviceDpcFailed payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                return ActiveClient.SendDeviceDpcFailedEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        /// <summary>
        /// Executes the BIGeneralErrorEvent RPC with the given payload.
        /// </summary>
        public Com.EVBEZO.Yarkon.Common.YarkonReply SendBiGeneralErrorEvent(Com.EVBEZO.Yarkon.Agent.Events.BiGeneralErrorEvent payload, Metadata? headers = null, DateTime? deadline = null, CancellationToken cancellationToken = default)
        {
            using (var linkedCancellation = CreateLinkedCancellation(cancellationToken))
            {
                // Last of the event senders. Every one follows the same link, build-options and
                // send sequence, differing only in payload type and RPC.
                return ActiveClient.SendBIGeneralErrorEvent(payload, BuildCallOptions(headers, deadline, (CancellationToken)linkedCancellation));
            }
        }

        /// <inheritdoc />
        public Com.EVBEZO.Yarkon.Agent.Health.HealthCheckResponse CheckHealth(Com.EVBEZO.Yarkon.Agent.Health.HealthCheckRequest payload, CallOptions callOptions)
        {
            // Reads the health client on the events channel. Like ActiveClient, it is copied to a
            // local so the check and the call use the same instance.
            Com.EVBEZO.Yarkon.Agent.Health.HealthService.HealthServiceClient? healthClient = eventsHealthClient;
            if (healthClient == null)
                throw new RpcException(new Status(StatusCode.Unavailable, "Yarkon channel not yet available"));
            // callOptions is used as given. Unlike the Send methods, no default deadline or
            // disposal-token link is applied, so the caller's options alone govern this call.
            return healthClient.Check(payload, callOptions);
        }

        // Merge the per-call CancellationToken with the instance-wide disposal token.
        internal LinkedCancellation CreateLinkedCancellation(CancellationToken cancellationToken)
        {
            // The returned object is disposed by the using in each Send method. After Dispose,
            // disposeToken is already cancelled, so any token linked to it starts out cancelled.
            return LinkedCancellation.Create(cancellationToken, disposeToken);
        }

        /// <summary>
        /// Static and free of instance state, so the deadline and headers rules can be exercised
        /// without a channel. The cancellation token is whatever the caller passes, normally the
        /// linked one.
        /// </summary>
        internal static CallOptions BuildCallOptions(Metadata? headers, DateTime? deadline, CancellationToken cancellationToken)
        {
            return new CallOptions(
                headers: headers,
                deadline: ToDeadline(deadline),
                cancellationToken: cancellationToken);
        }

        internal static DateTime ToDeadline(DateTime? deadline)
        {
            // A null deadline becomes current UTC time plus DefaultCallDeadline, for example
            // 08:30:00 UTC becomes 08:31:00 UTC. Any non-null value is returned unchanged.
            return deadline ?? DateTime.UtcNow.Add(DefaultCallDeadline);
        }
    }
}
