using System.Collections.Generic;

namespace FirewallModels
{
    /// <summary>
    /// A host firewall rule as the SWG engine pushes it (JSON): protocol ("tcp" / "udp"), action
    /// ("allow", "drop" or "inspect"), destinations (CIDR or "any"), port ranges, priority, and
    /// whether matches are logged.
    /// </summary>
    public class FirewallRule
    {
        public string Protocol { get; set; }

        public string Action { get; set; }

        public int? Priority { get; set; }

        public List<string> Destination { get; set; }

        public List<string> PortRange { get; set; }

        public bool? Log { get; set; }
    }
}
