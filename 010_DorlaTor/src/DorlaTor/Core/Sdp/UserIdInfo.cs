using Newtonsoft.Json;

namespace DorlaTor.Core.Sdp
{
    /// <summary>
    /// The backend's answer to assigning a user to a device.
    /// </summary>
    public class UserIdInfo
    {
        [JsonProperty("userId")]
        public string UserId { get; set; }
    }
}
