using Newtonsoft.Json;

namespace DorlaTor.Core.Sdp.Models
{
    /// <summary>
    /// An error the SDP reports on the channel itself.
    /// </summary>
    public class ChannelError
    {
        public static class Codes
        {
            /// <summary>
            /// The tenant has no licence for the environment the agent connected to.
            /// </summary>
            public const string LicenseMissing = "ERR_LICENSE_MISSING";
        }

        [JsonProperty("messageCode")]
        public int MessageCode { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
