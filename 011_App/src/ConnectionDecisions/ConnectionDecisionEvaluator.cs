/*
 * Tracks the readiness of five named providers and sends one analytics event that records the
 * reason no gateway connection is made. It does so once all five report OkToConnect while the VPN
 * is Disconnected. UpdateProviderState is the entry point and runs under syncRoot, and it calls
 * EvaluateDecision inside the lock, so all decision state is guarded together. decisionEmitted
 * stops a cycle from emitting twice and is cleared when a provider leaves OkToConnect.
 * lastEmittedTriggerCount suppresses repeats while the state source's counter has not moved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorlaTor.Core.Connectivity;
using DorlaTor.Core.EventReporters;
using DorlaTor.Core.Vpn;
using NLog;

namespace ConnectionDecisions
{
    public class ConnectionDecisionEvaluator : IConnectionDecisionEvaluator
    {
        private static readonly Logger Log;

        private readonly object syncRoot;

        private readonly Dictionary<string, ProviderReadiness> providerStates;

        private readonly ConnectionStateSource connectionStateSource;

        private readonly AnalyticsReporter analyticsReporter;

        /// <summary>
        /// True once an event was sent or a duplicate was suppressed for the current cycle, and it
        /// blocks evaluation until some provider leaves OkToConnect.
        /// </summary>
        private bool decisionEmitted;

        /// <summary>
        /// Starts at -1, so the first comparison in EvaluateDecision differs from any count of zero
        /// or above.
        /// </summary>
        private int lastEmittedTriggerCount;

        public ConnectionDecisionEvaluator(ConnectionStateSource stateSource, AnalyticsReporter reporter)
        {
            syncRoot = new object();
            lastEmittedTriggerCount = -1;
            connectionStateSource = stateSource;
            analyticsReporter = reporter;
            // Only these five keys are accepted, updates for other names are dropped, and all five
            // must be OkToConnect before an evaluation happens.
            providerStates = new Dictionary<string, ProviderReadiness>
            {
                ["sdp"] = ProviderReadiness.NotEvaluated,
                ["trusted_networks"] = ProviderReadiness.NotEvaluated,
                ["profile"] = ProviderReadiness.NotEvaluated,
                ["prelogin"] = ProviderReadiness.NotEvaluated,
                ["login"] = ProviderReadiness.NotEvaluated
            };
            Log.Info("Connection decision evaluator started");
        }

        public void UpdateProviderState(string providerName, ProviderReadiness state)
        {
            if (string.IsNullOrEmpty(providerName))
            {
                return;
            }
            lock (syncRoot)
            {
                if (!providerStates.TryGetValue(providerName, out var value))
                {
                    Log.Trace("UpdateProviderState ignored — unknown provider: " + providerName);
                    return;
                }
                if (value == state)
                {
                    return;
                }
                providerStates[providerName] = state;
                Log.Trace($"Provider state changed: name={providerName}, state={state}");
                // Only a drop from OkToConnect restarts the cycle: if sdp goes from OkToConnect to
                // NotEvaluated after an emit, the flag clears, and when sdp returns the full set
                // is checked again.
                if (value == ProviderReadiness.OkToConnect && state != ProviderReadiness.OkToConnect && decisionEmitted)
                {
                    decisionEmitted = false;
                    Log.Trace($"Decision cycle reset: provider={providerName} transitioned to {state}");
                }
                // Evaluation runs only on a real change that leaves all five providers at
                // OkToConnect.
                if (providerStates.Values.All((ProviderReadiness s) => s == ProviderReadiness.OkToConnect) && !decisionEmitted)
                {
                    EvaluateDecision();
                }
            }
        }

        private void EvaluateDecision()
        {
            VPNConnectionState currentState = connectionStateSource.CurrentState;
            // Returning here leaves decisionEmitted false, so a later qualifying update evaluates
            // again.
            if (currentState != VPNConnectionState.Disconnected)
            {
                Log.Trace($"Decision evaluation skipped — VPN not in Disconnected state (current={currentState})");
                return;
            }
            connectionStateSource.rmAjHLfWQK();
            string text = connectionStateSource.kfXjSf4ZO1();
            // An empty reason also leaves decisionEmitted false, so nothing is marked done for
            // this cycle.
            if (string.IsNullOrEmpty(text))
            {
                Log.Trace("Decision evaluation: no reportable not-connect reason — no event emitted");
                return;
            }
            int num = connectionStateSource.AYJju7wIFK();
            // An unchanged counter closes the cycle without sending. For example, if the last emit
            // was at count 3 and providers flap while the count stays 3, no second event goes out.
            if (num == lastEmittedTriggerCount)
            {
                Log.Trace($"Decision evaluation: no effective VpnStateMachine trigger since last emit (count={num}, reason={text}) — skipping duplicate");
                decisionEmitted = true;
                return;
            }
            try
            {
                analyticsReporter.lx8ghawIniD(ReportingEventV2.BuildDecisionNotConnectToGtwEvent(DateTime.UtcNow, text, analyticsReporter.wq5gq0MpvDp()));
                decisionEmitted = true;
                lastEmittedTriggerCount = num;
                Log.Info("Decision not to connect: reason=" + text);
            }
            catch (Exception exception)
            {
                Log.Error(exception, "ConnectionDecisionEvaluator: failed to emit decision event");
            }
        }

        static ConnectionDecisionEvaluator()
        {
            Log = LogManager.GetCurrentClassLogger();
        }
    }
}
