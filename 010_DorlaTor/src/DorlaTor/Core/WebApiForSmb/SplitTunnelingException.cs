using Newtonsoft.Json;

namespace DorlaTor.Core.WebApiForSmb
{
    /// <summary>
    /// A subnet excepted from a split tunnel's lists.
    /// </summary>
    public class SplitTunnelingException
    {
        [JsonProperty("cidr")]
        public string Cidr { get; set; }
    }
}
