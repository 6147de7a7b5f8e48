using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace DorlaTor.Core.WebApiForSmb
{
    /// <summary>
    /// The networks the SDP offers the user (SdpCode.VPNConfig_Saver_onUpdate).
    /// </summary>
    public class SmbVpnConfigs
    {
        [JsonProperty("networks")]
        public List<SmbVpnConfig> Networks { get; set; }

        public IEnumerable<SmbVpnConfig> AllConfigs()
        {
            return Networks ?? Enumerable.Empty<SmbVpnConfig>();
        }
    }
}
