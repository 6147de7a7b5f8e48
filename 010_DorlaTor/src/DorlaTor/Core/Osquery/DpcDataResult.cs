using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorlaTor.Core.Osquery
{
    /// <summary>
    /// The check results the DPC library produced, uploaded to the backend as they came: every
    /// field is kept as read.
    /// </summary>
    public class DpcDataResult
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> Fields { get; set; } = new Dictionary<string, JToken>();
    }
}
