using Newtonsoft.Json;

namespace DorlaTor.Core.Sdp.Models
{
    /// <summary>
    /// Opens a WireGuard service connection; carries the agent's public key.
    /// </summary>
    public class WireGuardConnectionRequest : ConnectionRequest
    {
        [JsonProperty("clientPublicKey")]
        public string ClientPublicKey { get; set; }
    }
}
