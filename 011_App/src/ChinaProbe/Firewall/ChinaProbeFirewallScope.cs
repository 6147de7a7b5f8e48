/*
 * Installs a named group of outbound TCP rules for the app's own executable, one per probe
 * endpoint, and uses an interlocked flag so only one scope holds the group at a time. OpenScope
 * claims the flag and ApplyRules submits what BuildRules produced. ApplyRules frees the flag on
 * failure, but keeps it when the result is Applied or ReleaseFailed. In those cases CloseScope
 * must succeed before another OpenScope can.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Firewall;
using ChinaProbeResults;
using MetadataLabels;
using NLog;
using ProbeEndpoints;
using DorlaTor.Core;
using DorlaTor.Service.NetworkFiltering;
using ApplyResult = global::FirewallResults.ApplyResult;

namespace ChinaProbe.Firewall
{
    public sealed class ChinaProbeFirewallScope : Firewall2
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private readonly IFirewallRuleManager _netfilter;

        /// <summary>
        /// Holds 0 when the group is free and 1 when it is held. It is changed only through
        /// Interlocked calls.
        /// </summary>
        private int _scopeOpen;

        public ChinaProbeFirewallScope(IFirewallRuleManager netfilter)
        {
            _netfilter = netfilter ?? throw new ArgumentNullException("netfilter");
        }

        public ApplyResult OpenScope(IReadOnlyList<ProbeEndpoint> endpoints)
        {
            // CompareExchange writes 1 only if the value is 0, so among concurrent callers only
            // one gets past this check.
            if (Interlocked.CompareExchange(ref _scopeOpen, 1, 0) != 0)
            {
                Log.Error("China probe firewall: a scope is already open; refusing to share the rule group");
                return ApplyResult.None;
            }

            try
            {
                return ApplyRules(endpoints);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "China probe firewall: installing the allow rules threw; removing the group");
                // If CloseScope succeeds the flag is cleared and None is returned. Otherwise the
                // flag stays set and ReleaseFailed tells the caller the rules may remain.
                if (CloseScope())
                {
                    return ApplyResult.None;
                }

                return ApplyResult.ReleaseFailed;
            }
        }

        public bool CloseScope()
        {
            try
            {
                // Two attempts, each querying _netfilter.RuleExists for the group name. A true
                // answer clears the flag and returns true. An exception counts as false and moves
                // on to the next attempt.
                for (int i = 1; i <= 2; i++)
                {
                    bool isRemoved;
                    try
                    {
                        isRemoved = _netfilter.RuleExists("ChinaProbeFirewall");
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, $"China probe firewall: removing {"ChinaProbeFirewall"} threw " + $"(attempt {i}/{2})");
                        isRemoved = false;
                    }

                    if (isRemoved)
                    {
                        Interlocked.Exchange(ref _scopeOpen, 0);
                        Log.Info("China probe firewall: closed ChinaProbeFirewall");
                        return true;
                    }

                    Log.Error($"China probe firewall: {"ChinaProbeFirewall"} is still resident after removal " + $"(attempt {i}/{2})");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "China probe firewall: removing ChinaProbeFirewall failed outright");
            }

            // Reached after both attempts fail. The flag stays at 1, so OpenScope keeps refusing
            // until a later CloseScope succeeds.
            Log.Error("China probe firewall: ChinaProbeFirewall could not be removed and may still be enforced; refusing further passes rather than sharing the group");
            return false;
        }

        public bool TryApplyRules(IReadOnlyList<ProbeEndpoint> endpoints)
        {
            // A null result means an endpoint used port 53, and the method returns true without
            // querying the rule manager.
            List<ILabeled> rules = BuildRules(endpoints);
            if (rules == null)
            {
                return true;
            }

            return _netfilter.RulesExist(rules);
        }

        public bool IsFirewallResident()
        {
            return _netfilter.IsRuleEnabled("ChinaProbeFirewall");
        }

        private ApplyResult ApplyRules(IReadOnlyList<ProbeEndpoint> endpoints)
        {
            List<ILabeled> rules = BuildRules(endpoints);
            // Only the DNS-port case releases the flag here. A null or empty endpoint list still
            // produces an empty list that goes on to BuildRuleset.
            if (rules == null)
            {
                Interlocked.Exchange(ref _scopeOpen, 0);
                return ApplyResult.None;
            }

            ApplyResult result = _netfilter.BuildRuleset(rules, "ChinaProbeFirewall");
            if (result == ApplyResult.Applied)
            {
                Log.Info($"China probe firewall: opened {"ChinaProbeFirewall"} for {rules.Count} endpoint(s): " + string.Join(", ", endpoints.Select((ProbeEndpoint e) => $"{e.GetAddress()}:{e.GetPort()}")));
                return result;
            }

            // With ReleaseFailed the flag is kept set, which forces a CloseScope before any new
            // scope can open.
            if (result == ApplyResult.ReleaseFailed)
            {
                Log.Error("China probe firewall: ChinaProbeFirewall may still be enforced after a failed apply; keeping ownership so the scope tears it down");
                return result;
            }

            // Every other result (None, Unchanged or anything else) frees the flag, because
            // nothing from this pass needs tearing down.
            Interlocked.Exchange(ref _scopeOpen, 0);
            return result;
        }

        private List<ILabeled> BuildRules(IReadOnlyList<ProbeEndpoint> endpoints)
        {
            List<ILabeled> rules = new List<ILabeled>();
            if (endpoints == null)
            {
                return rules;
            }

            foreach (ProbeEndpoint endpoint in endpoints)
            {
                // A single port-53 endpoint fails the whole batch and discards the rules built so
                // far, so a partial set is never applied.
                if (endpoint.GetPort() == 53)
                {
                    Log.Warn($"China probe firewall: endpoint {endpoint.GetAddress()}:{endpoint.GetPort()} uses the DNS port, " + "which the DNS-leak block owns; failing closed rather than covering part of the pass");
                    return null;
                }

                rules.Add(_netfilter.AddProtocolRule(endpoint.GetAddress(), endpoint.GetPort(), "ChinaProbeFirewall",
                    DorlaTorProcess.ExePath,
                    NfProtocol.Tcp, NfRuleLayerLevel.Application, NfRuleDirection.Outbound));
            }

            return rules;
        }
    }
}
