using System;
using System.Collections.Generic;
using System.Linq;

using NLog;

using DorlaTor.Core.Connectivity;
using DorlaTor.Core.EventReporters;
using DorlaTor.Core.Vpn;

namespace App.Connectivity.Decisions
{
    /// <summary>
    /// Tracks per-provider readiness and, once all providers are stable while the
    /// VPN is disconnected, reports the decision not to connect to a gateway.
    /// <para>
    /// Idempotency model:
    /// 1. After emitting once per cycle, a per-cycle flag
    ///    <c>decisionEmittedThisCycle</c> is set; further pushes do not
    ///    re-emit until a provider leaves the stable state.
    /// 2. If the state machine's consecutive failed reconnect attempt count
    ///    has not advanced since the last emit, the duplicate emission is skipped.
    /// </para>
    /// </summary>
    public class ConnectionDecisionEvaluator : IConnectionDecisionEvaluator
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly object _lock = new object();
        /// <summary>
        /// The keys are fixed at construction, and updates for any other provider name are dropped.
        /// </summary>
        private readonly Dictionary<string, ProviderReadiness> _providerStates;
        private readonly IVpnStateMachine _stateMachine;
        private readonly SettingsEventReporter _reportEvents;
        private bool _decisionEmittedThisCycle = false;
        /// <summary>
        /// This starts at -1 so that the first real count, including zero, never matches and is
        /// always reported.
        /// </summary>
        private int _lastEmittedConsecutiveFailedReconnectAttemptsSinceLastGreen = -1;

        public ConnectionDecisionEvaluator(IVpnStateMachine stateMachine, SettingsEventReporter reportEvents)
        {
            _stateMachine = stateMachine;
            _reportEvents = reportEvents;
            _providerStates = new Dictionary<string, ProviderReadiness>
            {
                ["sdp"] = ProviderReadiness.NotReady,
                ["trusted_networks"] = ProviderReadiness.NotReady,
                ["profile"] = ProviderReadiness.NotReady,
                ["prelogin"] = ProviderReadiness.NotReady,
                ["login"] = ProviderReadiness.NotReady,
            };

            _logger.Info("Connection decision evaluator started");
        }

        /// <inheritdoc/>
        public void UpdateProviderState(string providerName, ProviderReadiness state)
        {
            if (string.IsNullOrEmpty(providerName))
            {
                return;
            }

            lock (_lock)
            {
                // Unknown providers cannot be added here, which keeps the all-stable check limited
                // to the five known names.
                if (!_providerStates.TryGetValue(providerName, out var prev))
                {
                    _logger.Trace($"UpdateProviderState ignored — unknown provider: {providerName}");
                    return;
                }

                // A repeated state is a no-op, so it neither resets the cycle nor triggers another
                // evaluation.
                if (prev == state)
                {
                    return;
                }

                _providerStates[providerName] = state;
                _logger.Trace($"Provider state changed: name={providerName}, state={state}");

                // Reset per-cycle emit guard when provider transitions away from Stable.
                if (prev == ProviderReadiness.Stable
                    && state != ProviderReadiness.Stable
                    && _decisionEmittedThisCycle)
                {
                    _decisionEmittedThisCycle = false;
                    _logger.Trace($"Decision cycle reset: provider={providerName} transitioned to {state}");
                }

                // Only evaluate when ALL providers are stable.
                var allStable = _providerStates.Values.All(s => s == ProviderReadiness.Stable);
                // Any provider not Stable, or an emit already done this cycle, stops here, so a
                // cycle reports at most once.
                if (!allStable || _decisionEmittedThisCycle)
                {
                    return;
                }

                EvaluateAndEmit();
            }
        }

        /// <summary>
        /// Evaluates the current state and emits the appropriate event.
        /// Called under _lock.
        /// </summary>
        private void EvaluateAndEmit()
        {
            var vpnState = _stateMachine.CurrentState;
            if (vpnState != VPNConnectionState.Disconnected)
            {
                _logger.Trace($"Decision evaluation skipped — VPN not in Disconnected state (current={vpnState})");
                return;
            }

            // This runs on every all-stable evaluation while disconnected, even when no event is
            // reported afterwards.
            _stateMachine.EmitDecisionNotConnectErrorType();

            var reason = _stateMachine.GetDecisionNotConnectReason();
            if (string.IsNullOrEmpty(reason))
            {
                _logger.Trace("Decision evaluation: no reportable not-connect reason — no event emitted");
                return;
            }

            var triggerCount = _stateMachine.GetConsecutiveFailedReconnectAttemptsSinceLastGreen();
            // An unchanged failed-attempt count means nothing new has happened, so the cycle is
            // marked as done without sending a duplicate.
            if (triggerCount == _lastEmittedConsecutiveFailedReconnectAttemptsSinceLastGreen)
            {
                _logger.Trace($"Decision evaluation: no effective VpnStateMachine trigger since last emit " +
                              $"(count={triggerCount}, reason={reason}) — skipping duplicate");
                _decisionEmittedThisCycle = true;
                return;
            }

            try
            {
                _reportEvents.ReportEvent(ReportingEventV2.BuildDecisionNotConnectToGtwEvent(
                    DateTime.UtcNow,
                    reason,
                    _reportEvents.GetNetworkContext()));

                // The cycle and count are recorded only after a successful report, so a failed
                // send can be retried on the next push.
                _decisionEmittedThisCycle = true;
                _lastEmittedConsecutiveFailedReconnectAttemptsSinceLastGreen = triggerCount;

                _logger.Info($"Decision not to connect: reason={reason}");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "ConnectionDecisionEvaluator: failed to emit decision event");
            }
        }
    }
}
