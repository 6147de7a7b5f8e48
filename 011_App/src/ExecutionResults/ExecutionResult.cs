/*
 * Describes a finished execution as a JSON event message on top of the base event type field. It
 * reports total time with its unit, a success flag and one output string, all required by
 * Json.NET.
 */
namespace ExecutionResults;

public class ExecutionResult : Messages.EventMessageBase
{
    [Newtonsoft.Json.JsonPropertyAttribute("totalExecutionTime", Required = Newtonsoft.Json.Required.Always)]
    public ulong TotalExecutionTime { get; set; }

    [Newtonsoft.Json.JsonPropertyAttribute("status", Required = Newtonsoft.Json.Required.Always)]
    public bool Status { get; set; }

    [Newtonsoft.Json.JsonPropertyAttribute("output", Required = Newtonsoft.Json.Required.Always)]
    public string Output { get; set; }

    [Newtonsoft.Json.JsonPropertyAttribute("unit", Required = Newtonsoft.Json.Required.Always)]
    public string Unit { get; set; }
}
