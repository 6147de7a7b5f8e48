using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using DorlaTor.Core.Connectivity;
using DorlaTor.Core.EventReporters;
using DorlaTor.Core.Vpn;
using DorlaTor.Agent.Analytics;
using VpnConnectionControl;

namespace ConnectionDecision
{
    /// <summary>
    /// Thread-safe evaluator that reports one DecisionNotConnectToGtw event
    /// per decision cycle. Providers push state via UpdateProviderState().
    /// When all 5 providers reach Ready, evaluation runs automatically under the lock.
    /// </summary>
    public class ConnectionDecisionEvaluator : IConnectionDecisionEvaluator
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private readonly object _gate = new object();

        /// <summary>
        /// Keys are the only names UpdateProviderState accepts; any other name is logged and
        /// ignored. Evaluation needs every one of these five to be Ready, so adding a provider here
        /// raises that bar.
        /// </summary>
        private readonly Dictionary<string, ProviderReadiness> _provider_states = new Dictionary<string, ProviderReadiness>
        {
            { "sdp", ProviderReadiness.Unknown },
            { "trusted_networks", ProviderReadiness.Unknown },
            { "profile", ProviderReadiness.Unknown },
            { "prelogin", ProviderReadiness.Unknown },
            { "login", ProviderReadiness.Unknown }
        };

        private readonly VpnConnectionStateMachine _vpn_state_machine;
        private readonly YarkonEventReporter _reporting_client;
        /// <summary>
        /// Set once a cycle ends, by an emit or by a duplicate skip. It blocks re-evaluation until
        /// some provider leaves Ready again.
        /// </summary>
        private bool _evaluation_complete;

        // Trigger count of the VPN state machine recorded at the last successful emit.
        // -1 means nothing emitted yet this session. Used to skip duplicate emissions when the
        // VPN state machine fired no new trigger since the last emit.
        private int _last_emitted_blocked_count = -1;

        public ConnectionDecisionEvaluator(
            VpnConnectionStateMachine vpn_state_machine,
            YarkonEventReporter reporting_client)
        {
            _vpn_state_machine = vpn_state_machine;
            _reporting_client = reporting_client;
            Log.Info("Connection decision evaluator started");
        }

        /// <summary>
        /// Called by providers (directly or via the coordinator) when their state changes.
        /// The name must match one of the registered provider keys.
        /// </summary>
        public void UpdateProviderState(string providerName, ProviderReadiness state)
        {
            if (string.IsNullOrEmpty(providerName))
            {
                return;
            }

            lock (_gate)
            {
                // TryGetValue keeps unknown names from being added to the dictionary, which would
                // change the all-Ready check.
                if (!_provider_states.TryGetValue(providerName, out var previous))
                {
                    Log.Trace($"UpdateProviderState ignored — unknown provider: {providerName}");
                    return;
                }

                // Repeated reports of the same state are dropped before any reset or evaluation,
                // so a provider resending Ready cannot start a new cycle.
                if (previous == state)
                {
                    return;
                }

                _provider_states[providerName] = state;
                Log.Trace($"Provider state changed: name={providerName}, state={state}");

                // A provider that was Ready is leaving that state. Reopen the evaluation window
                // so the next transition to "all Ready" is allowed to fire.
                if (previous == ProviderReadiness.Ready
                    && state != ProviderReadiness.Ready
                    && _evaluation_complete)
                {
                    _evaluation_complete = false;
                    Log.Trace($"Decision cycle reset: provider={providerName} transitioned to {state}");
                }

                // Evaluation runs only on the step that makes every provider Ready, and only while
                // the window is open.
                if (!_provider_states.Values.All(s => s == ProviderReadiness.Ready) || _evaluation_complete)
                {
                    return;
                }

                // This runs while _gate is held, so the state machine calls and the report are
                // serialized with provider updates.
                OnDecisionReady();
            }
        }

        private void OnDecisionReady()
        {
            // Only a disconnected VPN gets a decision evaluated.
            var state = _vpn_state_machine.CurrentState;
            if (state != VPNConnectionState.Disconnected)
            {
                Log.Trace($"Decision evaluation skipped — VPN not in Disconnected state (current={state})");
                return;
            }

            // This is called before the reason is read; its return value is not used.
            _vpn_state_machine.CanConnectAlwaysOn();
            var reason = _vpn_state_machine.GetCannotConnectReason();

            if (string.IsNullOrEmpty(reason))
            {
                Log.Trace("Decision evaluation: no reportable not-connect reason — no event emitted");
                return;
            }

            // Comparing trigger counts means a provider dropping and returning to Ready with no
            // new trigger in between gives no second event.
            var blockedCount = _vpn_state_machine.GetTriggerCount();
            if (blockedCount == _last_emitted_blocked_count)
            {
                // No new trigger since the last emit, so re-emitting would duplicate the event.
                // Mark evaluation complete so we don't re-evaluate in a tight loop.
                Log.Trace($"Decision evaluation: no effective VpnStateMachine trigger since last emit " +
                          $"(count={blockedCount}, reason={reason}) — skipping duplicate");
                // The window is closed even though nothing is sent, so only a provider leaving
                // Ready can reopen it.
                _evaluation_complete = true;
                return;
            }

            try
            {
                _reporting_client.ReportEvent(ReportingEventV2.BuildDecisionNotConnectToGtwEvent(
                    DateTime.UtcNow, reason, _reporting_client.GetNetworkName()));

                _evaluation_complete = true;
                _last_emitted_blocked_count = blockedCount;
                Log.Info($"Decision not to connect: reason={reason}");
            }
            catch (Exception ex)
            {
                // On a failed report the window stays open and the count is not updated, so the
                // next all-Ready transition tries again.
                Log.Error(ex, "ConnectionDecisionEvaluator: failed to emit decision event");
            }
        }
    }
}
