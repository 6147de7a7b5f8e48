/*
 * Immutable, init-only snapshot of a firewall apply result, together with its name and timeout.
 */
using System;
using ChinaProbeResults;
using ApplyResult = global::FirewallResults.ApplyResult;

namespace ChinaProbe.State
{
    public sealed class ProbeFirewallState
    {
        public ApplyResult State { get; init; }

        public string Name { get; init; }

        public TimeSpan Timeout { get; init; }

        public bool IsNone => State == ApplyResult.None;

        /// <summary>
        /// Only None and Unchanged count as usable. Applied and any other result do not.
        /// </summary>
        public bool IsUsable => State == ApplyResult.None || State == ApplyResult.Unchanged;
    }
}
