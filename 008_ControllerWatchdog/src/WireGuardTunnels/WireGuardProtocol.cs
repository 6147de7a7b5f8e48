/*
 * Drives one native WireGuard tunnel on a named adapter: ConnectAsync validates the configuration,
 * opens or creates the adapter, pushes keys and peer, applies the network steps and brings the
 * adapter up, while DisconnectAsync and Dispose take it down and revert the steps in reverse
 * order. ConnectAsync, DisconnectAsync and Dispose are serialized by a single-slot semaphore. The
 * state lives in a guarded state machine that raises StatusChanged on each accepted change.
 * Entering Connected and the handshake-driven Failed are decided only by parsing the native log
 * messages the API raises through NativeLogReceived.
 */
using NLog;
using Zenrora.WireGuard.API;
using DorlaTor.Core;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Vpn;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using TunnelRouteManagement;
using WireGuard.Control;
using ProtocolType = DorlaTor.Core.Ipc.Model.ProtocolType;
using VpnState = DorlaTor.Core.Vpn.VpnState;

namespace WireGuardTunnels
{
    /// <summary>
    /// Native WireGuard <see cref="IVpnProtocol"/> implementation driven by the Zenrora.WireGuard.API wrapper.
    /// Driver install, adapter create/open, configuration and state up/down go through the wrapper's
    /// <see cref="IWireGuardAdapter"/>; addresses, routes and DNS are applied through the injected
    /// <see cref="IWireGuardConfigurator"/>.
    /// </summary>
    internal sealed class WireGuardProtocol : IVpnProtocol
    {
        private static readonly Logger logger;
        private static readonly Logger nativeLogger;
        private static readonly TimeSpan DisposeGateTimeout;
        /// <summary>
        /// Legal moves of the state machine; TransitionTo logs and drops any move not listed here,
        /// including every move out of a state that has no entry.
        /// </summary>
        private static readonly IReadOnlyDictionary<VpnState, HashSet<VpnState>> AllowedTransitions;
        private readonly IWireGuardAPI wireGuardApi;
        private readonly IWireGuardConfigurator configurator;
        private readonly string interfaceName;
        private readonly Guid interfaceGuid;
        /// <summary>
        /// Single-slot semaphore that serializes ConnectAsync, DisconnectAsync and Dispose, so
        /// adapter setup and teardown never overlap.
        /// </summary>
        private readonly SemaphoreSlim gate;
        /// <summary>
        /// Guards state and currentTunnelInstanceId, which are read from native log callbacks as
        /// well as from the gated methods.
        /// </summary>
        private readonly object stateLock;
        /// <summary>
        /// Guards the handshake tracking fields and adapterUp, which OnNativeLog reads and updates
        /// on whatever thread raises the native log.
        /// </summary>
        private readonly object handshakeLock;
        private IWireGuardAdapter wireGuardAdapter;
        private VpnState state;
        private long? currentTunnelInstanceId;
        /// <summary>
        /// Volatile because OnNativeLog checks it outside any lock to ignore messages that arrive
        /// after Dispose has started.
        /// </summary>
        private volatile bool disposed;
        /// <summary>
        /// Interface identifier of the adapter, kept so disconnect and dispose can revert network
        /// steps against the same interface that connect configured.
        /// </summary>
        private ulong currentLuid;
        private bool handshakeReported;
        /// <summary>
        /// Counts handshake retries seen in close succession; two "did not complete" messages in a
        /// row mark the handshake as failed.
        /// </summary>
        private int handshakeRetryCount;
        private DateTime lastRetryAt;
        private DateTime? lastHandshakeAt;
        private bool adapterUp;
        private bool handshakeFailed;
        static WireGuardProtocol()
        {
            logger = LogManager.GetCurrentClassLogger();
            nativeLogger = LogManager.GetLogger("wireguard");
            DisposeGateTimeout = TimeSpan.FromSeconds(2);
            AllowedTransitions = new Dictionary<VpnState, HashSet<VpnState>>
            {
                [VpnState.Idle] = new HashSet<VpnState> { VpnState.Connecting },
                [VpnState.Connecting] = new HashSet<VpnState> { VpnState.Connected, VpnState.Failed, VpnState.Idle, VpnState.Disconnecting },
                [VpnState.Connected] = new HashSet<VpnState> { VpnState.Failed, VpnState.Disconnecting },
                [VpnState.Failed] = new HashSet<VpnState> { VpnState.Connecting, VpnState.Disconnecting },
                [VpnState.Disconnecting] = new HashSet<VpnState> { VpnState.Idle, VpnState.Failed },
            };
        }

        /// <summary>
        /// Subscribes to native log messages at construction, so handshake tracking works for the
        /// whole lifetime until Dispose unsubscribes; both the API and the configurator are
        /// required.
        /// </summary>
        public WireGuardProtocol(IWireGuardAPI api, string adapterName, Guid adapterTypeGuid, IWireGuardConfigurator networkConfigurator)
        {
            gate = new SemaphoreSlim(1, 1);
            stateLock = new object();
            handshakeLock = new object();
            state = VpnState.Idle;
            lastRetryAt = DateTime.MinValue;
            wireGuardApi = api ?? throw new ArgumentNullException("api");
            configurator = networkConfigurator ?? throw new ArgumentNullException("networkConfigurator");
            interfaceName = adapterName;
            interfaceGuid = adapterTypeGuid;
            wireGuardApi.NativeLogReceived += new Action<WireGuardLogLevel, DateTime, string>(OnNativeLog);
        }

        public ProtocolType ProtocolType
        {
            get
            {
                return ProtocolType.WireGuard;
            }
        }

        /// <summary>
        /// Reads the state under stateLock so callers on other threads see the value last set by
        /// TransitionTo.
        /// </summary>
        public VpnState CurrentState
        {
            get
            {
                lock (stateLock)
                {
                    return state;
                }
            }
        }

        public event EventHandler<StatusEvent> StatusChanged;

        /// <summary>
        /// Holds the gate for the whole connect. Any failure other than cancellation rolls back the
        /// adapter and network steps and ends in Failed. The returned info reports Connected, but
        /// CurrentState stays Connecting until OnNativeLog sees the first handshake response.
        /// </summary>
        public async Task<VpnConnectionInfo> ConnectAsync(VpnTunnelConfig config, long? tunnelInstanceId, CancellationToken ct)
        {
            // Waiting on the gate honours the token; a cancellation here throws before the try, so
            // no state change or rollback happens.
            await gate.WaitAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
            try
            {
                ThrowIfDisposed();
                ct.ThrowIfCancellationRequested();
                lock (stateLock)
                {
                    currentTunnelInstanceId = tunnelInstanceId;
                }
                // From Connected this move is not in the table, so it is only logged and the state
                // is left as it was while the connect still proceeds.
                TransitionTo(VpnState.Connecting);
                // Clears flags left by an earlier tunnel, including handshakeFailed and adapterUp,
                // so log messages from before this connect cannot count toward the new one.
                ResetHandshakeTracking();
                WireGuardTunnelConfig tunnel = config as WireGuardTunnelConfig;
                if (tunnel == null)
                {
                    throw new ArgumentException("Expected a WireGuard tunnel configuration", "config");
                }
                if (string.IsNullOrWhiteSpace(tunnel.PrivateKey) || string.IsNullOrWhiteSpace(tunnel.PublicKey) || string.IsNullOrWhiteSpace(tunnel.Endpoint) || string.IsNullOrWhiteSpace(tunnel.Address))
                {
                    throw new ArgumentException("WireGuard tunnel configuration is incomplete", "config");
                }
                // Called only for validation: a malformed Address throws here, before any adapter
                // is touched, and is handled by the catch that rolls back and moves to Failed.
                WindowsTunnelRouter.ParseCidr(tunnel.Address);
                IReadOnlyList<WireGuardAllowedIp> allowedIps = ParseAllowedIps(tunnel.AllowedIps);
                IWireGuardAdapter adapter = OpenOrCreateAdapter();
                // Stored so later reverts, and the Connected event built in OnNativeLog, use the
                // identifier of this adapter.
                currentLuid = adapter.Luid;
                // The adapter is held down while the configuration and network steps are applied,
                // and is brought up only after they all succeed.
                adapter.State = AdapterState.Down;
                adapter.SetConfiguration(BuildConfig(tunnel, allowedIps));
                ApplyNetworkSteps(adapter.Luid, tunnel, allowedIps);
                // Setting Up and the flag under handshakeLock means OnNativeLog, which checks
                // adapterUp under the same lock, ignores handshake messages until this block
                // completes.
                lock (handshakeLock)
                {
                    adapter.State = AdapterState.Up;
                    adapterUp = true;
                }
                return VpnConnectionInfo.Empty with { ConnectionState = VPNConnectionState.Connected, PrivateIp = tunnel.Address };
            }
            catch (OperationCanceledException)
            {
                // Cancellation skips the rollback and returns the state to Idle, which the table
                // allows only from Connecting.
                TransitionTo(VpnState.Idle);
                throw;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "WireGuard connect failed on adapter " + interfaceName);
                // Bad base64 keys, an unparsable endpoint or invalid AllowedIps also reach here,
                // because BuildConfig and ParseAllowedIps throw inside this try.
                RollbackConnect();
                TransitionTo(VpnState.Failed, ConnectionErrorType.ConnectionFailed);
                throw;
            }
            finally
            {
                gate.Release();
            }
        }

        /// <summary>
        /// Brings the adapter down and reverts the network steps when an adapter exists, then
        /// settles in Idle. A failed adapter-down call is only logged, while any other exception
        /// moves the state to Failed and is rethrown.
        /// </summary>
        public async Task DisconnectAsync()
        {
            await gate.WaitAsync().ConfigureAwait(continueOnCapturedContext: false);
            try
            {
                try
                {
                    ThrowIfDisposed();
                    // Out of Idle this move is not allowed and is only logged, after which the
                    // following move to Idle is a same-state no-op.
                    TransitionTo(VpnState.Disconnecting);
                    if (wireGuardAdapter != null)
                    {
                        try
                        {
                            wireGuardAdapter.State = AdapterState.Down;
                        }
                        catch (Exception adapterDownException)
                        {
                            logger.Warn(adapterDownException, "Failed to bring the adapter down on disconnect");
                        }
                        // Runs even when bringing the adapter down failed, so routes and addresses
                        // are still removed.
                        RevertNetworkSteps(currentLuid);
                    }
                    TransitionTo(VpnState.Idle);
                }
                catch (Exception disconnectException)
                {
                    logger.Error(disconnectException, "WireGuard disconnect failed on adapter " + interfaceName);
                    TransitionTo(VpnState.Failed, ConnectionErrorType.ConnectionFailed);
                    throw;
                }
            }
            finally
            {
                gate.Release();
            }
        }

        /// <summary>
        /// Idempotent through the disposed flag, which is set before the gate is awaited so
        /// ConnectAsync and DisconnectAsync fail fast from then on.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            wireGuardApi.NativeLogReceived -= new Action<WireGuardLogLevel, DateTime, string>(OnNativeLog);
            bool gateAcquired = false;
            try
            {
                // Waits at most DisposeGateTimeout (two seconds) for an in-flight connect or
                // disconnect; an already disposed semaphore counts as not acquired.
                gateAcquired = gate.Wait(DisposeGateTimeout);
            }
            catch (ObjectDisposedException)
            {
            }
            // Without the gate the adapter and API are left undisposed, because another operation
            // may still be using them.
            if (!gateAcquired)
            {
                logger.Warn($"WireGuard adapter teardown skipped: gate not acquired within {DisposeGateTimeout.TotalSeconds}s");
                return;
            }
            try
            {
                // In Idle the network steps are treated as already reverted, so only the handle is
                // released.
                if (wireGuardAdapter != null && CurrentState != VpnState.Idle)
                {
                    try
                    {
                        wireGuardAdapter.State = AdapterState.Down;
                    }
                    catch (Exception adapterDownException)
                    {
                        logger.Warn(adapterDownException, "Failed to bring the adapter down on dispose");
                    }
                    RevertNetworkSteps(currentLuid);
                }
                try
                {
                    wireGuardAdapter?.Dispose();
                }
                catch (Exception adapterDisposeException)
                {
                    logger.Warn(adapterDisposeException, "Failed to dispose WireGuard adapter handle");
                }
                try
                {
                    wireGuardApi.Dispose();
                }
                catch (Exception apiDisposeException)
                {
                    logger.Warn(apiDisposeException, "Failed to dispose WireGuard API");
                }
            }
            finally
            {
                gate.Release();
            }
        }

        private void ThrowIfDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
        }

        /// <summary>
        /// Builds the four named apply/revert pairs in apply order. Revert delegates use only the
        /// interface identifier and interfaceGuid, which is why RevertNetworkSteps can pass null
        /// for the tunnel and AllowedIps.
        /// </summary>
        private IReadOnlyList<TunnelNetworkStep> BuildNetworkSteps(ulong interfaceLuid, WireGuardTunnelConfig tunnel, IReadOnlyList<WireGuardAllowedIp> allowedIps)
        {
            return new TunnelNetworkStep[4]
            {
                new TunnelNetworkStep("address", delegate
                {
                    configurator.SetName(interfaceLuid, tunnel.Address);
                }, delegate
                {
                    configurator.Enable(interfaceLuid);
                }),
                new TunnelNetworkStep("interface", delegate
                {
                    configurator.SetMtu(interfaceLuid, 1380u);
                }, delegate
                {
                }),
                new TunnelNetworkStep("routes", delegate
                {
                    configurator.SetAllowedIps(interfaceLuid, allowedIps);
                }, delegate
                {
                    configurator.Disable(interfaceLuid);
                }),
                new TunnelNetworkStep("dns", delegate
                {
                    ApplyDns(tunnel);
                }, delegate
                {
                    configurator.Remove(interfaceGuid);
                })
            };
        }

        /// <summary>
        /// Applies the steps in order and stops at the first exception, which propagates to
        /// ConnectAsync; its rollback then reverts all four steps, including those never applied.
        /// </summary>
        private void ApplyNetworkSteps(ulong interfaceLuid, WireGuardTunnelConfig tunnel, IReadOnlyList<WireGuardAllowedIp> allowedIps)
        {
            foreach (TunnelNetworkStep step in BuildNetworkSteps(interfaceLuid, tunnel, allowedIps))
            {
                logger.Trace($"Applying network step {step.Name} for adapter {interfaceName}");
                step.Apply();
                logger.Trace($"Applied network step {step.Name} for adapter {interfaceName} successfully");
            }
        }

        private void RevertNetworkSteps(ulong interfaceLuid)
        {
            // Reverses the apply order, so dns is reverted first and address last; each failure is
            // logged and the remaining steps still run.
            foreach (TunnelNetworkStep step in BuildNetworkSteps(interfaceLuid, null, null).Reverse())
            {
                try
                {
                    logger.Trace($"Reverting network step {step.Name} for adapter {interfaceName}");
                    step.Revert();
                    logger.Trace($"Reverted network step {step.Name} for adapter {interfaceName} successfully");
                }
                catch (Exception revertException)
                {
                    logger.Warn(revertException, "Tunnel " + step.Name + " revert failed");
                }
            }
        }

        /// <summary>
        /// An empty or whitespace Dns value takes the same path as the dns revert, instead of
        /// setting anything.
        /// </summary>
        private void ApplyDns(WireGuardTunnelConfig tunnel)
        {
            if (string.IsNullOrWhiteSpace(tunnel.Dns))
            {
                configurator.Remove(interfaceGuid);
            }
            else
            {
                configurator.SetDescription(interfaceGuid, tunnel.Dns);
            }
        }

        /// <summary>
        /// Undoes a partial connect; it does nothing when no adapter was ever opened or created,
        /// since no network steps could have run.
        /// </summary>
        private void RollbackConnect()
        {
            if (wireGuardAdapter != null)
            {
                try
                {
                    wireGuardAdapter.State = AdapterState.Down;
                }
                catch (Exception adapterDownException)
                {
                    logger.Warn(adapterDownException, "Failed to bring the adapter down during connect rollback");
                }
                RevertNetworkSteps(currentLuid);
            }
        }

        /// <summary>
        /// Reuses the cached adapter across connects. Otherwise it tries to open the named adapter,
        /// and creates it only when the open fails with one of the two listed native codes; any
        /// other open error propagates to the caller.
        /// </summary>
        private IWireGuardAdapter OpenOrCreateAdapter()
        {
            if (wireGuardAdapter != null)
            {
                return wireGuardAdapter;
            }
            try
            {
                wireGuardAdapter = wireGuardApi.OpenAdapter(interfaceName);
                logger.Info("Opened existing WireGuard adapter " + interfaceName);
            }
            catch (WireGuardException ex) when (ex.NativeErrorCode == 2 || ex.NativeErrorCode == 1168)
            {
                // A driver install failure is only logged here, so CreateAdapter is still
                // attempted and will throw if no driver is available.
                logger.Info($"Adapter {interfaceName} not present (Win32 {ex.NativeErrorCode}); creating it");
                TryInstallDriver();
                wireGuardAdapter = wireGuardApi.CreateAdapter(interfaceName, interfaceGuid);
            }
            // Adapter logging is turned on for both opened and created adapters, since OnNativeLog
            // depends on those messages to detect handshakes.
            wireGuardAdapter.SetAdapterLogging(AdapterLogState.On);
            return wireGuardAdapter;
        }

        /// <summary>
        /// Installs the driver from the wireguard-driver folder next to the executable when its inf
        /// file exists; a missing folder, a missing file or an install error each only log a
        /// warning.
        /// </summary>
        private void TryInstallDriver()
        {
            string exeDir = DorlaTorProcess.ExeDir;
            if (string.IsNullOrEmpty(exeDir))
            {
                logger.Warn("Executable directory is unavailable; relying on a pre-installed WireGuard-NT driver");
                return;
            }
            string driverInf = Path.Combine(exeDir, "wireguard-driver", "wireguard.inf");
            if (!File.Exists(driverInf))
            {
                logger.Warn("WireGuard-NT driver inf not found at '" + driverInf + "'; relying on a pre-installed driver");
                return;
            }
            try
            {
                wireGuardApi.InstallDriver(driverInf);
            }
            catch (Exception installException)
            {
                logger.Warn(installException, "Connect-time WireGuard-NT driver install failed");
            }
        }

        /// <summary>
        /// Forwards every native message to the "wireguard" logger, then, only while Connecting,
        /// Connected or Reconnecting, scans the text for handshake events. Events are raised after
        /// the lock is released, so StatusChanged handlers never run inside handshakeLock.
        /// </summary>
        private void OnNativeLog(WireGuardLogLevel level, DateTime timestamp, string message)
        {
            if (disposed || message == null)
            {
                return;
            }
            nativeLogger.Log(MapLogLevel(level), message);
            bool beginHandshake;
            bool hardFail;
            DateTime? lastHandshake;
            // The state is read once under stateLock; in any other state the message is only
            // logged.
            switch (CurrentState)
            {
                default:
                    return;
                case VpnState.Connecting:
                case VpnState.Connected:
                case VpnState.Reconnecting:
                    break;
            }
            beginHandshake = false;
            hardFail = false;
            // Once handshakeFailed is set, further messages are ignored until
            // ResetHandshakeTracking runs on the next connect.
            lock (handshakeLock)
            {
                if (handshakeFailed)
                {
                    return;
                }
                if (!adapterUp)
                {
                    return;
                }
                // A handshake response records the native timestamp and clears retries; only the
                // first one per connect reports Connected.
                if (message.Contains("Receiving handshake response from peer", StringComparison.OrdinalIgnoreCase))
                {
                    lastHandshakeAt = timestamp;
                    handshakeRetryCount = 0;
                    if (!handshakeReported)
                    {
                        handshakeReported = true;
                        beginHandshake = true;
                    }
                }
                if (message.Contains("Retrying handshake with peer", StringComparison.OrdinalIgnoreCase) && message.Contains("we stopped hearing back after 15 seconds", StringComparison.OrdinalIgnoreCase))
                {
                    // Counts consecutive 15-second retries: a retry within 16 s of the previous
                    // one increments the count, a later one restarts it at 1.
                    handshakeRetryCount = ((DateTime.UtcNow - lastRetryAt <= TimeSpan.FromSeconds(16)) ? (handshakeRetryCount + 1) : 1);
                    lastRetryAt = DateTime.UtcNow;
                }
                // Example: count 0, a first "did not complete" message makes it 1 and a second
                // makes it 2, which is over 1, so the handshake fails and the count is zeroed; any
                // message arriving more than 15 s after the last retry zeroes the count before the
                // second one.
                if (message.Contains("Handshake for peer", StringComparison.OrdinalIgnoreCase) && message.Contains("did not complete", StringComparison.OrdinalIgnoreCase) && message.Contains("retrying", StringComparison.OrdinalIgnoreCase))
                {
                    handshakeRetryCount++;
                    lastRetryAt = DateTime.UtcNow;
                    if (handshakeRetryCount > 1)
                    {
                        handshakeRetryCount = 0;
                        handshakeFailed = true;
                        hardFail = true;
                    }
                }
                // Expires a stale retry count so that isolated retries spread over time never add
                // up to a failure.
                if (handshakeRetryCount >= 1 && DateTime.UtcNow - lastRetryAt > TimeSpan.FromSeconds(15))
                {
                    handshakeRetryCount = 0;
                }
                lastHandshake = lastHandshakeAt;
            }
            // Connected carries the adapter name and identifier, and Failed is marked recoverable;
            // both are allowed only from the states listed in AllowedTransitions.
            if (beginHandshake)
            {
                TransitionTo(VpnState.Connected, null, recoverable: false, lastHandshake, interfaceName, currentLuid);
            }
            if (hardFail)
            {
                TransitionTo(VpnState.Failed, ConnectionErrorType.TokenExpired, recoverable: true, lastHandshake);
            }
        }

        /// <summary>
        /// Only Warn and Error keep their level; every other native level is logged as Info.
        /// </summary>
        private static LogLevel MapLogLevel(WireGuardLogLevel level)
        {
            return level switch
            {
                WireGuardLogLevel.Warn => LogLevel.Warn,
                WireGuardLogLevel.Error => LogLevel.Error,
                _ => LogLevel.Info,
            };
        }

        /// <summary>
        /// Runs at the start of each connect so the retry window starts from DateTime.MinValue and
        /// the adapter counts as down until ConnectAsync raises it.
        /// </summary>
        private void ResetHandshakeTracking()
        {
            lock (handshakeLock)
            {
                handshakeReported = false;
                handshakeRetryCount = 0;
                lastRetryAt = DateTime.MinValue;
                lastHandshakeAt = null;
                handshakeFailed = false;
                adapterUp = false;
            }
        }

        /// <summary>
        /// Central state change: a move to the current state returns silently with no event, a move
        /// not in AllowedTransitions is logged and dropped, and an accepted move builds its event
        /// under the lock but raises it outside.
        /// </summary>
        private void TransitionTo(VpnState nextState, ConnectionErrorType? error = null, bool recoverable = false, DateTime? lastHandshakeTime = null, string adapterName = null, ulong adapterLuid = 0uL)
        {
            StatusEvent statusEvent;
            lock (stateLock)
            {
                if (state == nextState)
                {
                    return;
                }
                // A state with no entry in the table, such as Reconnecting, rejects every move.
                if (!AllowedTransitions.TryGetValue(state, out HashSet<VpnState> allowedNextStates) || !allowedNextStates.Contains(nextState))
                {
                    logger.Warn($"Rejected illegal WireGuard transition {state} -> {nextState} (error {error})");
                    return;
                }
                state = nextState;
                statusEvent = new StatusEvent
                {
                    State = nextState,
                    Error = error,
                    Recoverable = recoverable,
                    LastHandshakeTime = lastHandshakeTime,
                    AdapterName = (adapterName ?? string.Empty),
                    AdapterLuid = adapterLuid,
                    TunnelInstanceId = currentTunnelInstanceId
                };
            }
            logger.Info($"WireGuard state -> {nextState} (error {error}, recoverable {recoverable})");
            // Handler exceptions are logged and swallowed, so a faulty subscriber cannot abort a
            // connect, disconnect or log callback.
            try
            {
                StatusChanged?.Invoke(this, statusEvent);
            }
            catch (Exception handlerException)
            {
                logger.Error(handlerException, $"StatusChanged handler failed for state {nextState}");
            }
        }

        /// <summary>
        /// Builds a configuration with exactly one peer and replaces any existing peers and allowed
        /// IPs, so settings from an earlier tunnel do not remain. An empty PresharedKey becomes
        /// null, and ListenPort 0 leaves the port choice to the driver.
        /// </summary>
        private static WireGuardConfig BuildConfig(WireGuardTunnelConfig tunnel, IReadOnlyList<WireGuardAllowedIp> allowedIps)
        {
            WireGuardPeer wireGuardPeer = new WireGuardPeer
            {
                PublicKey = Convert.FromBase64String(tunnel.PublicKey),
                PresharedKey = (string.IsNullOrEmpty(tunnel.PresharedKey) ? null : Convert.FromBase64String(tunnel.PresharedKey)),
                PersistentKeepalive = 10,
                Endpoint = IPEndPoint.Parse(tunnel.Endpoint),
                AllowedIps = allowedIps,
                ReplaceAllowedIps = true
            };
            return new WireGuardConfig
            {
                PrivateKey = Convert.FromBase64String(tunnel.PrivateKey),
                ListenPort = 0,
                ReplacePeers = true,
                Peers = new WireGuardPeer[1] { wireGuardPeer }
            };
        }

        private static IReadOnlyList<WireGuardAllowedIp> ParseAllowedIps(string allowedIps)
        {
            if (string.IsNullOrWhiteSpace(allowedIps))
            {
                return Array.Empty<WireGuardAllowedIp>();
            }
            List<WireGuardAllowedIp> parsedIps = new List<WireGuardAllowedIp>();
            string[] entries = allowedIps.Split(new char[1] { ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (string entry in entries)
            {
                string[] entryParts = entry.Split('/');
                if (entryParts.Length > 2 || !IPAddress.TryParse(entryParts[0], out IPAddress address))
                {
                    throw new ArgumentException("Invalid AllowedIps entry '" + entry + "'", "allowedIps");
                }
                // The largest prefix length depends on the family: 128 for IPv6 and 32 for
                // everything else.
                byte maxCidr = ((address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6) ? ((byte)128) : ((byte)32));
                byte cidr = maxCidr;
                if (entryParts.Length == 2 && (!byte.TryParse(entryParts[1], out cidr) || cidr > maxCidr))
                {
                    throw new ArgumentException("Invalid AllowedIps entry '" + entry + "'", "allowedIps");
                }
                parsedIps.Add(new WireGuardAllowedIp
                {
                    Address = address,
                    Cidr = cidr
                });
            }
            return parsedIps;
        }

        /// <summary>
        /// Pairs a step name used in log messages with the actions that apply and revert it.
        /// </summary>
        private readonly record struct TunnelNetworkStep(string Name, Action Apply, Action Revert);
    }
}
