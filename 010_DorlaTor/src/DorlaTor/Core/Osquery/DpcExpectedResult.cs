using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace DorlaTor.Core.Osquery
{
    /// <summary>
    /// A value a query's output must hold: equal to a row, or contained in one.
    /// </summary>
    public class DpcExpectedResult
    {
        [JsonProperty("operator")]
        [JsonConverter(typeof(StringEnumConverter))]
        public DpcOperator Operator { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }
}
