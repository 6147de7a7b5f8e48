/*
 * Carries the result of one bundle query as a JSON event message, adding to the base event type
 * field. Every property is marked Required.Always, so Json.NET rejects a payload in which any of
 * them is missing or null.
 */
namespace BundleQueries;

public class BundleQueryResult : Messages.EventMessageBase
{
    [Newtonsoft.Json.JsonPropertyAttribute("bundleType", Required = Newtonsoft.Json.Required.Always)]
    public string BundleType { get; set; }

    [Newtonsoft.Json.JsonPropertyAttribute("query", Required = Newtonsoft.Json.Required.Always)]
    public string Query { get; set; }

    [Newtonsoft.Json.JsonPropertyAttribute("status", Required = Newtonsoft.Json.Required.Always)]
    public bool Status { get; set; }

    [Newtonsoft.Json.JsonPropertyAttribute("output", Required = Newtonsoft.Json.Required.Always)]
    public string[] Output { get; set; }

    [Newtonsoft.Json.JsonPropertyAttribute("executionTime", Required = Newtonsoft.Json.Required.Always)]
    public ulong ExecutionTime { get; set; }

    [Newtonsoft.Json.JsonPropertyAttribute("unit", Required = Newtonsoft.Json.Required.Always)]
    public string Unit { get; set; }
}
