using System;
using ApplyResult = global::ChinaProbeResults.ApplyResult;

namespace ChinaProbe.Results
{
    /// <summary>
    /// Outcome of one China probe attempt: the verdict, the exit address the probe endpoint saw
    /// and how long the attempt took. It shares its name with the probe firewall scope's
    /// ChinaProbe.State.ProbeFirewallState, a different class.
    /// </summary>
    public sealed class ProbeFirewallState
    {
        private ApplyResult state;

        private string exitIp;

        private TimeSpan latency;

        public ApplyResult State() { return state; }

        public void SetState(ApplyResult value) { state = value; }

        /// <summary>
        /// Null when the probe saw no routable public IPv4 address.
        /// </summary>
        public string ExitIp() { return exitIp; }

        public void SetExitIp(string value) { exitIp = value; }

        public void SetLatency(TimeSpan value) { latency = value; }

        /// <summary>
        /// Only a definitive verdict (in or not in China) is usable; timeouts, unreachable and
        /// inconclusive attempts are not.
        /// </summary>
        public bool IsUsable() { return state == ApplyResult.InChina || state == ApplyResult.NotInChina; }
    }
}
