using Newtonsoft.Json;

namespace DorlaTor.Core.Sdp.Models
{
    /// <summary>
    /// Whether the tenant requires the device posture check (SdpCode.DPCState_onUpdate).
    /// </summary>
    public class DPCState
    {
        [JsonProperty("enabled")]
        public bool Enabled { get; set; }
    }
}
