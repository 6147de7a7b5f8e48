using Newtonsoft.Json;

namespace DorlaTor.Core.WebApiForSmb
{
    /// <summary>
    /// The user data sent when a user is assigned to a device.
    /// </summary>
    public class ActivationData
    {
        [JsonProperty("email")]
        public string Email { get; set; }
    }
}
