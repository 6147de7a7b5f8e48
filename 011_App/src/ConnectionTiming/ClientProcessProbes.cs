/*
 * Health probes that each look at one part of the VPN client and return a HealthProbeResult naming
 * a detected problem, or null when nothing is wrong. ConnectingTimeTracker records when the state
 * machine enters Connecting or Reconnecting and reports the elapsed seconds through
 * ITimeoutProvider. StuckConnectingHealthCheck reads that elapsed time from an ITimeoutProvider
 * and flags attempts longer than 90 seconds. The other checks test the connection state, a route
 * in the network table, the UI and client processes, or whether the WireGuard host process is
 * running. Each check returns null at the first condition that rules its problem out.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using Authentication;
using ClientProcess;
using HealthProbes;
using NetworkChecks;
using NLog;
using RouteHealthCheckContracts;
using DorlaTor.Core;
using DorlaTor.Core.EventReporters;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.StateMachine;
using DorlaTor.Core.Vpn;
using StuckConnectingHealthCheckContracts;
using Timeouts.Provider;
using UiProcessHealthCheckContracts;
using VpnService;
using WireGuardHealthCheckContracts;

namespace ConnectionTiming
{
    /// <summary>
    /// Measures how long the current connecting phase has lasted. HandleStateChanged sets the start
    /// stamp and GetTimeoutSeconds reads it, and both take _syncRoot because writing a DateTime? is
    /// not atomic.
    /// </summary>
    public class ConnectingTimeTracker : ITimeoutProvider, IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly IVpnServiceHost _stateMachine;
        private readonly Func<DateTime> _nowProvider;
        private readonly object _syncRoot = new();

        /// <summary>
        /// Holds a value only while in Connecting or Reconnecting and is null otherwise, which
        /// makes GetTimeoutSeconds return null.
        /// </summary>
        private DateTime? _connectingStartedUtc;

        /// <summary>
        /// Every time reading goes through this delegate, so the start stamp and the elapsed time
        /// come from the same clock, and a caller can supply a fixed or stepped one.
        /// </summary>
        internal ConnectingTimeTracker(Func<DateTime> nowProvider)
        {
            _nowProvider = nowProvider;
        }

        public void Dispose()
        {
            if (_stateMachine != null)
            {
                _stateMachine.StateChanged -= OnStateChanged;
            }
        }

        private void OnStateChanged(object sender, StateMachineBase2<VPNConnectionState, VpnConnectionTrigger>.StateChangedEventArgs e)
        {
            HandleStateChanged(e.PreviousState, e.NewState);
        }

        public int? GetTimeoutSeconds()
        {
            lock (_syncRoot)
            {
                if (!_connectingStartedUtc.HasValue)
                {
                    return null;
                }

                // The cast truncates toward zero: a start at 0 s and a reading at 95.7 s report
                // 95. A clock that moves backwards gives a negative value.
                return (int)(_nowProvider() - _connectingStartedUtc.Value).TotalSeconds;
            }
        }

        internal void HandleStateChanged(VPNConnectionState previousState, VPNConnectionState newState)
        {
            lock (_syncRoot)
            {
                // Connecting and Reconnecting count as one phase, so moving between them keeps the
                // first stamp. For example, Connecting at t=0, Reconnecting at t=40 and a reading
                // at t=100 report 100, not 60.
                var isConnecting = newState is VPNConnectionState.Connecting or VPNConnectionState.Reconnecting;
                var wasConnecting = previousState is VPNConnectionState.Connecting or VPNConnectionState.Reconnecting;

                if (isConnecting && !wasConnecting)
                {
                    _connectingStartedUtc = _nowProvider();
                    Logger.Trace($"Connecting state entered at {_connectingStartedUtc:O}");
                }
                else if (!isConnecting)
                {
                    // Any state outside the phase clears the stamp, so a later Connecting starts a
                    // fresh measurement. A move within the phase matches neither branch and
                    // changes nothing.
                    _connectingStartedUtc = null;
                }
            }
        }
    }
}

namespace IpcHealthChecks
{
    /// <summary>
    /// Reports ipc_broken only when the UI process is alive and the client process had been running
    /// and has stopped. If either test fails it returns null.
    /// </summary>
    public class IpcBrokenHealthCheck : IAuthProvider
    {
        private readonly IClientProcessMonitor _process;

        public IpcBrokenHealthCheck(IClientProcessMonitor process)
        {
            _process = process;
        }

        public HealthProbeResult? GetAuthToken()
        {
            if (!_process.IsUiProcessAlive())
            {
                return null;
            }

            if (!_process.ClientWasRunningAndStopped())
            {
                return null;
            }

            return new HealthProbeResult
            {
                CheckType = "ipc_broken",
                Error = ErrorExtractor.Get(HealthError.ProcessCrash),
            };
        }
    }
}

namespace RouteHealthChecks
{
    public class RouteHealthCheck : IRouteHealthCheck
    {
        internal static readonly IPAddress DefaultRouteAddress = IPAddress.Parse("10.255.0.0");
        internal static readonly IPAddress DefaultRouteMask = IPAddress.Parse("255.255.0.0");

        private readonly INetworkChecker _networkChecker;
        private readonly IVpnServiceHost _stateMachine;

        public RouteHealthCheck(INetworkChecker networkChecker, IVpnServiceHost stateMachine)
        {
            _networkChecker = networkChecker;
            _stateMachine = stateMachine;
        }

        public HealthProbeResult? Evaluate()
        {
            // The route counts as stale only when the state is Disconnected. In any other state
            // the check returns null without querying the network.
            if (_stateMachine.CurrentConnectionState != VPNConnectionState.Disconnected)
            {
                return null;
            }

            if (!_networkChecker.IsRouteAvailable(DefaultRouteAddress, DefaultRouteMask, null))
            {
                return null;
            }

            return new HealthProbeResult
            {
                CheckType = "stale_route",
                Error = ErrorExtractor.Get(HealthError.StaleRoute),
            };
        }
    }
}

namespace StuckConnectingHealthChecks
{
    public class StuckConnectingHealthCheck : IStuckConnectingHealthCheck
    {
        private readonly IVpnServiceHost _stateMachine;
        private readonly ITimeoutProvider _timeoutProvider;

        public StuckConnectingHealthCheck(IVpnServiceHost stateMachine, ITimeoutProvider timeoutProvider)
        {
            _stateMachine = stateMachine;
            _timeoutProvider = timeoutProvider;
        }

        public HealthProbeResult? Evaluate()
        {
            switch (_stateMachine.CurrentConnectionState)
            {
                case VPNConnectionState.Connecting:
                case VPNConnectionState.Reconnecting:
                    break;
                default:
                    return null;
            }

            // A null elapsed time, which the tracker returns when it holds no start stamp, is
            // treated as not stuck.
            var connectingElapsed = _timeoutProvider.GetTimeoutSeconds();
            if (!connectingElapsed.HasValue)
            {
                return null;
            }

            // The limit is strict: 90 elapsed seconds still passes, while 91 is reported as
            // stuck_connecting with StateAgeSec set to 91.
            if (connectingElapsed.Value <= 90)
            {
                return null;
            }

            return new HealthProbeResult
            {
                CheckType = "stuck_connecting",
                Error = ErrorExtractor.Get(HealthError.Handshake),
                StateAgeSec = connectingElapsed
            };
        }
    }
}

namespace UiProcessHealthChecks
{
    public class UiProcessMissingHealthCheck : IUiProcessHealthCheck
    {
        /// <summary>
        /// The grace period is 120 seconds, counted from when this check was constructed. The check
        /// never reports during it.
        /// </summary>
        private const long UserInterfaceMissingGracePeriodMs = 120_000;

        /// <summary>
        /// TickCount64 counts milliseconds in 64 bits and does not wrap like the 32-bit TickCount.
        /// For example, a check built at 5,000 ms and evaluated at 100,000 ms sees 95,000 &lt;
        /// 120,000 and returns null.
        /// </summary>
        private readonly long _startTime = Environment.TickCount64;
        private readonly IClientProcessMonitor _process;

        public UiProcessMissingHealthCheck(IClientProcessMonitor process)
        {
            _process = process;
        }

        public HealthProbeResult? Evaluate()
        {
            if (Environment.TickCount64 - _startTime < UserInterfaceMissingGracePeriodMs)
            {
                return null;
            }

            // When there is no active interactive session, a missing UI process is not reported.
            if (!ProcessExtensions.IsInteractiveUserSessionActive())
            {
                return null;
            }

            if (_process.IsUiProcessAlive())
            {
                return null;
            }

            return new HealthProbeResult
            {
                CheckType = "ui_process_missing",
                Error = ErrorExtractor.Get(HealthError.UiProcessMissing),
            };
        }
    }
}

namespace WireGuardHealthChecks
{
    public class WireGuardHealthCheck : IWireGuardHealthCheck
    {
        /// <summary>
        /// Process names carry no .exe extension, so the host path is cut down to its bare file
        /// name for GetProcessesByName.
        /// </summary>
        private static readonly string WgHostName = Path.GetFileNameWithoutExtension(DorlaTorProcess.VpnHostExePath);

        private readonly IVpnServiceHost _stateMachine;

        public WireGuardHealthCheck(IVpnServiceHost stateMachine)
        {
            _stateMachine = stateMachine;
        }

        public HealthProbeResult? Evaluate()
        {
            if (_stateMachine.CurrentConnectionState != VPNConnectionState.Connected)
            {
                return null;
            }

            if (_stateMachine.CurrentProtocol != ProtocolType.WireGuard)
            {
                return null;
            }

            // The problem is reported only while Connected over WireGuard and no process with the
            // host's name exists.
            if (IsWgHostProcessWindows())
            {
                return null;
            }

            return new HealthProbeResult
            {
                CheckType = "wghost_process_missing",
                Error = ErrorExtractor.Get(HealthError.WgHostMissingProcess),
            };
        }

        private static bool IsWgHostProcessWindows()
        {
            // GetProcessesByName returns an empty array when nothing matches. Each returned
            // Process holds an OS handle, so every one is disposed in finally even though only the
            // count is used.
            var processesIfAny = Process.GetProcessesByName(WgHostName);
            try
            {
                return processesIfAny.Length > 0;
            }
            finally
            {
                foreach (var s in processesIfAny) { s.Dispose(); }
            }
        }
    }
}
