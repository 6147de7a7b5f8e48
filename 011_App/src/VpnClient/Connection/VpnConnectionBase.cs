/*
 * Runs the shared lifecycle of a VPN connection whose tunnel is reached through an SDP service
 * opened over an SDP channel. Connection state is kept in a BehaviorSubject, and observers receive
 * it on one shared event-loop thread with repeated values dropped; OnStateChanged2 reacts by
 * re-arming the error latch and by starting or stopping a periodic latency probe. Before the
 * tunnel can carry traffic, a derived class calls WaitForSdpService. That call detaches any
 * previous service, builds a new one through CreateSdpService and opens it. It then blocks until
 * the Opened handler fills the config with the gateway address and credentials, or until an
 * unrecoverable error fails the wait.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Sdp.Models;
using DorlaTor.Core.Sdp.Services.Patterns;
using DorlaTor.Core.Snowplow;
using DorlaTor.Core.Vpn;
using DorlaTor.Core.WebApiInterface;

namespace VpnClient.Connection
{
    public abstract class VpnConnectionBase<TConfig> : ConnectionBase, IDisposable where TConfig : VPNConfigBase
    {
        /// <summary>
        /// Static, so one semaphore is shared by all instances with the same TConfig.
        /// OpenSdpServiceAsync takes it with a 1 ms wait, so a second concurrent open among those
        /// instances returns false instead of queuing.
        /// </summary>
        private readonly static SemaphoreSlim _lock = new SemaphoreSlim(1);

        protected static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Static single thread that delivers, in order, every state notification for all instances
        /// with the same TConfig.
        /// </summary>
        private static EventLoopScheduler _eventsScheduler = new EventLoopScheduler();

        /// <summary>
        /// Holds the current state and replays it to each new subscriber. Its Value backs
        /// ConnectionState and GetConnectionDuration.
        /// </summary>
        private readonly BehaviorSubject<VPNConnectionState> _connectionState;

        /// <summary>
        /// Earlier state that SetConnectionState passes as the second argument to a StateFilter.
        /// </summary>
        private VPNConnectionState _lastReportedState;

        protected string ServerAddress;

        protected string ConnectionName;

        protected string ConnectionTag;

        protected object syncRoot;

        protected DateTime connectedAt;

        private CancellationTokenSource _latencyMeasurementCancellationToken;

        /// <summary>
        /// Latch holding 0 or 1 and changed only through Interlocked. RaiseConnectionError sets it,
        /// and it is cleared when the state becomes Connecting.
        /// </summary>
        private long _connectingError;
        private bool _destructed;

        private string _gatewayInternalIp;

        private string _serviceId;

        /// <summary>
        /// Held as a long so that Interlocked.Read and Exchange give atomic access; 1 means
        /// reconnecting, 0 means not.
        /// </summary>
        private long _isReconnecting;

        private Action<PublicIpChangedArgs> _publicIpChangedHandler;

        private Action<ConnectionErrorArgs> _connectionErrorHandler;

        private Action<TConfig, string> _configReadyHandler;

        /// <summary>
        /// The Opened handler completes it, an unrecoverable service error faults it, and
        /// CancelSdpOpenWait cancels it. OpenSdpServiceAsync awaits it as the final step of an
        /// open.
        /// </summary>
        private TaskCompletionSource _sdpServiceOpenReady;

        private string _gatewayLocation;

        private string _gatewayPublicIp;

        private bool _reconnectEnabled;

        private TConfig _config;

        private readonly SdpChannel _sdpChannel;

        private AService _sdpService;

        private Action _sdpClosedCallback;

        /// <summary>
        /// Built once in the constructor from the subject, so every caller of GetConnectionStates
        /// shares the same operators.
        /// </summary>
        private readonly IObservable<VPNConnectionState> _distinctConnectionState;

        private NetworkRouter _routeManager;

        private InterfaceBinder _interfaceBinder;

        private bool _disposed = default;

        public abstract void OnConnect();

        public abstract void Teardown();

        public abstract AService CreateSdpService();

        public abstract NetworkInterface GetNetworkInterface();

        public Action<PublicIpChangedArgs> GetPublicIpChangedHandler()
        {
            return _publicIpChangedHandler;
        }

        public void SetPublicIpChangedHandler(Action<PublicIpChangedArgs> handler)
        {
            _publicIpChangedHandler = handler;
        }

        public Action<ConnectionErrorArgs> GetConnectionErrorHandler()
        {
            return _connectionErrorHandler;
        }

        public void SetConnectionErrorHandler(Action<ConnectionErrorArgs> handler)
        {
            _connectionErrorHandler = handler;
        }

        public Action<TConfig, string> GetConfigReadyHandler()
        {
            return _configReadyHandler;
        }

        public void SetConfigReadyHandler(Action<TConfig, string> handler)
        {
            _configReadyHandler = handler;
        }

        public string GetGatewayLocation()
        {
            return _gatewayLocation;
        }

        public void SetGatewayLocation(string location)
        {
            _gatewayLocation = location;
        }

        public string GetGatewayPublicIp()
        {
            return _gatewayPublicIp;
        }

        public void SetGatewayPublicIp(string ip)
        {
            _gatewayPublicIp = ip;
        }

        public bool IsReconnectEnabledValue()
        {
            return _reconnectEnabled;
        }

        public void SetReconnectEnabled(bool enabled)
        {
            _reconnectEnabled = enabled;
        }

        public virtual string GetGatewayInternalIp()
        {
            return _gatewayInternalIp;
        }

        public virtual void SetGatewayInternalIp(string ip)
        {
            _gatewayInternalIp = ip;
        }

        public virtual TConfig GetConfig()
        {
            return _config;
        }

        public virtual void SetConfig(TConfig config)
        {
            _config = config;
        }

        public SdpChannel GetSdpChannel()
        {
            return _sdpChannel;
        }

        private AService GetSdpService()
        {
            // The barriers keep this read from being reordered, so the value most recently stored
            // by Interlocked from another thread is seen.
            Thread.MemoryBarrier();
            var service = _sdpService;
            Thread.MemoryBarrier();
            return service;
        }

        private void SetSdpService(AService service)
        {
            // Stores the new service and disposes whatever service was stored before, if there was
            // one.
            Interlocked.Exchange(ref _sdpService, service)?.Dispose();
        }

        protected VpnConnectionBase(SdpChannel sdpChannel)
        {
            _lastReportedState = VPNConnectionState.NotConnected;
            syncRoot = new object();
            _sdpChannel = sdpChannel;
            _connectionState = new BehaviorSubject<VPNConnectionState>(VPNConnectionState.NotConnected);
            // Subscribers get callbacks on the event-loop thread, and a state equal to the one
            // before it is dropped. Because the subject replays its value, a new subscriber first
            // receives the current state.
            _distinctConnectionState = _connectionState.ObserveOn(_eventsScheduler).DistinctUntilChanged();
        }

        /// <summary>
        /// this is the recommended way to subscribe to ConnectionStateChanged event,
        /// since we want to ignore the first event sent when subscribing.
        /// </summary>
        protected void SubscribeToStateChanges()
        {
            GetSubsequentConnectionStates().Subscribe(OnStateChanged2);
        }

        public string GetConnectionName()
        {
            return ConnectionName;
        }

        public string GetConnectionTag()
        {
            return ConnectionTag;
        }

        public virtual bool IsCustomRoutingRequired()
        {
            return false;
        }

        public bool HasCustomDns()
        {
            // True only when the flag is set and the list has at least one entry. For example, an
            // enabled flag with an empty array gives false.
            return GetConfig().CustomDnsEnabled &&
                GetConfig().CustomDns != null &&
                GetConfig().CustomDns.Length > 0;
        }

        public string[] GetCustomDnsSuffixes()
        {
            return GetConfig().CustomDnsSuffixes;
        }

        public bool IsPublicNetwork()
        {
            return GetConfig().IsPublicNetwork;
        }

        public Action GetSdpClosedCallback()
        {
            return _sdpClosedCallback;
        }

        public void SetSdpClosedCallback(Action callback)
        {
            _sdpClosedCallback = callback;
        }

        public bool GetIsReconnecting()
        {
            return Interlocked.Read(ref _isReconnecting) == 1;
        }

        public void SetIsReconnecting(bool value)
        {
            Interlocked.Exchange(ref _isReconnecting, value ? 1 : 0);
        }

        // observable of the connection state
        public IObservable<VPNConnectionState> GetConnectionStates()
        {
            return _distinctConnectionState;
        }

        public IObservable<VPNConnectionState> GetSubsequentConnectionStates()
        {
            // Skip(1) drops the value replayed at subscription time, so only changes made after
            // subscribing arrive.
            return GetConnectionStates().Skip(1);
        }

        internal virtual void ReportConnectionError(ConnectionErrorType type)
        {
            RaiseConnectionError(type);
        }

        public VPNConnectionState ConnectionState
        {
            get
            {
                return _connectionState.Value;
            }
        }

        public NetworkRouter GetRouteManager()
        {
            return _routeManager;
        }

        public void SetRouteManager(NetworkRouter routeManager)
        {
            _routeManager = routeManager;
        }

        public InterfaceBinder GetInterfaceBinder()
        {
            return _interfaceBinder;
        }

        public void SetInterfaceBinder(InterfaceBinder interfaceBinder)
        {
            _interfaceBinder = interfaceBinder;
        }

        protected OperationalStatus GetBestInterfaceStatus()
        {
            var nic = NetworkInterfaceHelper.GetBestInterfaceForAddress(IPAddress.Any, false);
            // When no interface is found, this counts as Down.
            return nic?.OperationalStatus ?? OperationalStatus.Down;
        }

        protected virtual void OnBeforeConnect2()
        {
            Log.Trace("OnBeforeConnect()");

            // Polls IsDefaultInterfaceUp for up to 30 seconds. On timeout it returns without
            // binding the interface or calling the route manager.
            if (!SpinWait.SpinUntil(IsDefaultInterfaceUp, TimeSpan.FromSeconds(30))) {
                Log.Warn("Failed waiting for default interface to startup");
                return;
            }

            try {
                // When custom routing is not needed, the binder's lyCNGDII7E gets the default
                // adapter, or is skipped if there is none. The route manager's pIKSAQuFF runs in
                // both cases. Exceptions are logged, not rethrown.
                if (!IsCustomRoutingRequired())
                {
                    var bestInterface = NetworkInterfaceHelper.GetDefaultNetworkAdapter();
                    if (bestInterface != null)
                    {
                        GetInterfaceBinder().lyCNGDII7E(bestInterface);
                    }
                }

                GetRouteManager().pIKSAQuFF();
            } catch (Exception ex) {
                Log.Error(ex, "Error in OnBeforeConnect()");
            }
        }

        protected void RaiseConnectionError(ConnectionErrorType type)
        {
            // Only the first caller while the latch is 0 continues. Later errors are dropped until
            // OnStateChanged2 sees Connecting and resets the latch.
            if (Interlocked.Exchange(ref _connectingError, 1) == 1)
            {
                return;
            }

            // SDP teardown runs on a pool thread, so the error handler below is invoked without
            // waiting for it.
            ThreadPool.QueueUserWorkItem(OnConnectionErrorOccured);

            GetConnectionErrorHandler()?.Invoke(new ConnectionErrorArgs(type));
        }

        // called on state changed. derived classes can override to provide additional functionality
        protected virtual void OnStateChanged2(VPNConnectionState newState)
        {
            Log.Debug($"OnStateChanged({newState})");
            if (newState == VPNConnectionState.Connecting) {
                // A new connection attempt re-arms the error latch so that its first failure is
                // reported again.
                Interlocked.Exchange(ref _connectingError, 0);
            } else if (newState == VPNConnectionState.Connected) {
                connectedAt = DateTime.Now;
                // Each Connected state creates a new source. After a 10-second delay, the loop
                // measures latency and then waits on the token's handle, so a cancel wakes it
                // early instead of after the full interval.
                _latencyMeasurementCancellationToken = new CancellationTokenSource();
                Task.Delay(TimeSpan.FromSeconds(10)).ContinueWith(x => Task.Run(() => {
                    while (!_latencyMeasurementCancellationToken.IsCancellationRequested) {
                        try {
                            MeasureLatency();
                        } catch (Exception ex) {
                            Log.Error(ex, $"Error measuring latency: {ex.Message}");
                        }

                        // The interval is in seconds. A missing app config or a value of zero or
                        // below falls back to 60.
                        int pollingInterval = WebApi.AppConfig?.LatencyMeasurementPollingInterval ?? 0;

                        if (pollingInterval <= 0) {
                            pollingInterval = 60;
                        }

                        _latencyMeasurementCancellationToken.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(pollingInterval));
                    }
                }));
            } else if (newState == VPNConnectionState.NotConnected) {
                // Cancelling ends the loop after any measurement already in progress.
                _latencyMeasurementCancellationToken?.Cancel();
            }
        }

        private void MeasureLatency()
        {
            // Sends three pings to the gateway's internal IP and averages the replies with integer
            // division. For example, 10, 10 and 11 ms give 31 / 3 = 10 ms.
            long roundTripTimeTotal = 0;
            long executionCount = 0;

            for (int i = 0; i < 3; ++i) {
                var reply = new Ping().Send(GetGatewayInternalIp());

                if (reply != null) {
                    roundTripTimeTotal += reply?.RoundtripTime ?? 0;
                    executionCount++;
                }
            }

            if (executionCount > 0) {
                roundTripTimeTotal /= executionCount;

                Log.Trace(
                    $"ping latency to {GetGatewayInternalIp()} after {executionCount} attempts: {roundTripTimeTotal}ms");

                // Reports a "network|ping" event through Tracker.xp2PdWg1Nr. The event carries the
                // config's network id and name, the gateway details and the average latency as a
                // string.
                Tracker.xp2PdWg1Nr(SnowplowEvent.BuildNetworkEvent("network|ping", GetConfig().NetworkId, GetConfig().Name).WithContextParam("public_ip", GetGatewayPublicIp()).WithContextParam("gateway_internal_ip", GetGatewayInternalIp()).WithContextParam("gateway_location", GetGatewayLocation()).WithContextParam("latency", roundTripTimeTotal.ToString()));
            }
        }

        public void SetConnectedAt(DateTime time)
        {
            connectedAt = time;
        }

        public TimeSpan GetConnectionDuration()
        {
            // Zero only when NotConnected. In any other state it measures from connectedAt, which
            // is set on Connected or by SetConnectedAt.
            if (_connectionState.Value == VPNConnectionState.NotConnected) {
                return TimeSpan.Zero;
            }

            return DateTime.Now.Subtract(connectedAt);
        }

        // destructor - cleanup all resources
        ~VpnConnectionBase()
        {
            _destructed = true;
            // Finalizer path: it runs the same cleanup with disposing false.
            Dispose(false);
        }

        // Implementing IDisposable and protected Dispose() as recommended pattern
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Makes repeated calls no-ops. The subject is completed before it is disposed, so
            // subscribers receive OnCompleted.
            if (_disposed) {
                return;
            }

            _disposed = true;
            _connectionState.OnCompleted();
            _connectionState.Dispose();
        }

        protected void RaisePublicIpChanged(IPAddress ip)
        {
            GetPublicIpChangedHandler()?.Invoke(new PublicIpChangedArgs(ip));
        }

        /// <summary>
        /// Opens sdp service via <see cref="OpenSdpServiceAsync"/> and waits for the result
        /// </summary>
        protected bool WaitForSdpService()
        {
            bool b;
            try {
                Log.Info(GetConnectionName() + " waiting on SDP service " + this.GetHashCode());
                // Blocks the calling thread on the async open. Any exception becomes false,
                // including a cancel from CancelSdpOpenWait or a fault from an unrecoverable
                // service error.
                b = this.OpenSdpServiceAsync().GetAwaiter().GetResult();
            } catch (Exception exception1) {
                Exception exception = exception1;
                Log.Error(exception, "Exception while opening Sdp Service.");
                b = false;
            }
            Log.Info($"{GetConnectionName()} completed wait SDP service. Opened={b} . {this.GetHashCode()}");
            return b;
        }

        /// <summary>
        /// Causes current wait for sdp service open to cancel. Means cancel waiting on promise for open. 
        /// </summary>
        protected void CancelSdpOpenWait()
        {
            // A local copy is used so that the field cannot change between the null check and the
            // call. TrySetCanceled returns false when the wait has already finished.
            var tmp = _sdpServiceOpenReady;
            if (tmp != null) {
                var canceled = tmp.TrySetCanceled();
                Log.Info($"Cancelling SdpService open wait. Canceled={canceled}");
            }
        }

        /// <summary>
        /// Opens sdp service (connects to sdp server to open tunnel). Should be called before being able to send packets to gateway.
        /// </summary>
        /// <returns>True if open, false otherwise.</returns>
        private async Task<bool> OpenSdpServiceAsync()
        {
            // If the semaphore is not free within 1 ms, the method returns false here, before the
            // try, so nothing is released.
            if (!_lock.Wait(1)) {
                Log.Warn("Duplicate attempt to call service.open, exiting");
                return false;
            }

            try {
                if (!await GetSdpChannel().WhenOpenedAndCanSend()) {
                    Log.Info("Cannot open sdp service - channel is not open");
                    return false;
                }

                Log.Trace($"{GetConnectionName()} continues OpenSdpServiceAsync on SDP channel opened");

                // The old service is detached before a new one is created, so its events no longer
                // reach this instance's handlers.
                await this.DetachSdpServiceAsync();
                var newService = this.CreateSdpService();
                this.SetSdpService(newService);
                // Created before the handlers are attached and before Open is called, so an early
                // Opened event has something to complete. With asynchronous continuations,
                // TrySetResult does not run the rest of this method inline on the thread that
                // raised the event.
                this._sdpServiceOpenReady = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                newService.Opened += OnSdpServiceOpened2;
                newService.Closed += OnSdpServiceClosed;
                newService.UnrecoverableServiceConnectionError += OnUnrecoverableSdpSvcConnError;

                // A domain name is passed only for public networks; otherwise null is passed.
                await newService.Open(IsPublicNetwork() ? GetConfig().DomainName : null);

                // this is a blocking method to wait for the inner connection to open
                // We wait for either SdpService to open, or SdpService to close.
                // For example - when the SdpService fails to open - we want to gracefully terminate.
                await this._sdpServiceOpenReady.Task;
                return true;
            } finally {
                _lock.Release();
            }
        }

        private void CancelReopening()
        {
            var sdpSvc = GetSdpService();

            if (sdpSvc == null) {
                Log.Trace("Not waiting for sdp service.close event, no previous session");
                return;
            }

            // Closes the current service without detaching it, and does nothing when no service is
            // stored.
            sdpSvc.Close(false);
        }

        /// <summary>
        /// Closes sdp service connection - causes open sdp service to close.
        /// </summary>
        internal async Task DetachSdpServiceAsync()
        {
            // Takes and clears the field atomically. Of any concurrent callers, only one gets the
            // service and runs the cleanup, and the rest log the skip.
            var sdpSvc = Interlocked.Exchange(ref _sdpService, null);
            if (sdpSvc != null) {
                Log.Trace($"{GetConnectionName()} sdpSvc - waiting for serviceId.");
                // Waits for the channel's service id, with 5000 passed as the limit, before
                // cleaning up.
                await sdpSvc.Channel.WaitForServiceIdAsync(5000);

                Log.Trace($"{GetConnectionName()} sdpSvc cleanup.");
                sdpSvc.CancelReopening();

                // The handlers are removed before Close, so the Closed event raised by closing
                // does not reach OnSdpServiceClosed.
                sdpSvc.Opened -= OnSdpServiceOpened2;
                sdpSvc.Closed -= OnSdpServiceClosed;
                sdpSvc.UnrecoverableServiceConnectionError -= OnUnrecoverableSdpSvcConnError;
                sdpSvc.UnsubscribeFromChannel();

                sdpSvc.Close(false);
            } else {
                Log.Trace($"{GetConnectionName()} sdpSvc cleanup skipped (either this is new connection instance, or cleanup was already performed)");
            }
        }

        private async void OnConnectionErrorOccured(object state)
        {
            // An async void method that runs from the thread pool, so every exception is caught
            // here rather than escaping unobserved.
            try
            {
                CancelReopening();
                await DetachSdpServiceAsync();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unexpected exception in OnConnectionError");
            }
        }

        private async Task CleanupSdpAsync()
        {
            await DetachSdpServiceAsync();
        }

        /// <summary>
        /// handling event when sdp service finished opening.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="state"></param>
        protected virtual void OnSdpServiceOpened2(object sender, ServiceConnectionState state)
        {
            Log.Debug("OnSdpServiceOpened()");

            if (state != null) {
                // Remembers the last non-null address, so a later Opened event with a null state
                // still yields a gateway IP.
                _serviceId = state.IpAddress;
            }

            Log.Debug(
                $"Connection = 0x{GetSdpChannel().Connection.GetHashCode():X8}");
            this.SetGatewayInternalIp(state?.IpAddress ?? _serviceId);
            SetGatewayLocation(state?.ServiceConnection?.GatewayRegion?.Name);
            SetGatewayPublicIp(state?.ServiceConnection?.GatewayPublicIp);

            // The username comes from the service connection's access key, or else from the
            // session secret. The password is replaced only when the session secret has one.
            GetConfig().VpnUsername = state?.ServiceConnection?.AccessKey ?? GetSdpChannel().Connection.SessionSecret?.AccessKey;
            var password = GetSdpChannel().Connection.SessionSecret?.SecretKey;
            if (password != null) {
                GetConfig().VpnPassword = password;
            }

            // Runs before the wait is completed, so the config and gateway IP are already filled
            // in when WaitForSdpService returns true.
            GetConfigReadyHandler()?.Invoke(GetConfig(), GetGatewayInternalIp());

            _sdpServiceOpenReady.TrySetResult();
            Log.Trace($"{GetConnectionName()} OnSdpServiceOpened ({GetGatewayInternalIp()}, {GetConfig().VpnUsername})");
        }

        private void OnSdpServiceClosed(object sender, ServiceConnectionError error)
        {
            Log.Debug($"OnSdpServiceClosed({GetConnectionName()}), state = {ConnectionState}");
            GetSdpClosedCallback()?.Invoke();
        }

        /// <summary>
        /// Handling connection error that requires closing of sdp service.
        /// </summary>
        private void OnUnrecoverableSdpSvcConnError(ServiceConnectionError error)
        {
            // Blocks the event's thread until the detach finishes. The open wait is then faulted,
            // so WaitForSdpService returns false, and NotConnected stops the latency loop.
            Task.Run(CleanupSdpAsync).Wait();
            Log.Trace("OnUnrecoverableSdpSvcConnError(" + GetConnectionName() + ")");
            _sdpServiceOpenReady.TrySetException(new ServiceConnectionException(error));
            SetConnectionState(VPNConnectionState.NotConnected);
        }

        internal void SetConnectionState(VPNConnectionState newState, StateFilter comparePredicate = null)
        {
            // Locking serializes updates. A null predicate always publishes. Otherwise the
            // predicate gets the current value and the earlier reported value, and nothing is
            // published when it returns false.
            lock(this) {
                var lastReportedState = _connectionState.Value;
                if (comparePredicate == null ? true : comparePredicate(lastReportedState, _lastReportedState)) {
                    _lastReportedState = lastReportedState;
                    _connectionState.OnNext(newState);
                }
            }
        }

        private bool IsDefaultInterfaceUp()
        {
            // Condition polled by SpinUntil in OnBeforeConnect2.
            return GetBestInterfaceStatus() == OperationalStatus.Up;
        }
    }
}
