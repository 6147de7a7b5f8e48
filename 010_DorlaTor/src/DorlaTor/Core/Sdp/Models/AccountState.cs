using Newtonsoft.Json;

namespace DorlaTor.Core.Sdp.Models
{
    /// <summary>
    /// The user's account as the SDP describes it in the channel update.
    /// </summary>
    public class AccountState
    {
        [JsonProperty("planId")]
        public string PlanId { get; set; }
    }
}
