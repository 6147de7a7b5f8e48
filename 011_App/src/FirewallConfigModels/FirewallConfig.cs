using System.Collections.Generic;

namespace FirewallConfigModels
{
    /// <summary>
    /// The interception rules payload the SWG engine sends: the host firewall rules.
    /// </summary>
    public class FirewallConfig
    {
        public List<FirewallModels.FirewallRule> Rules { get; set; }
    }
}
