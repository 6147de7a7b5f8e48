/*
 * An immutable probe outcome with a custom text form.
 */
using System.Text;

namespace HealthProbes;

public sealed record HealthProbeResult
{
    public string CheckType { get; init; }

    public (string, string) Error { get; init; }

    public int? StateAgeSec { get; init; }

    /// <summary>
    /// The record's ToString calls this method. It labels CheckType as HealthCheckType and prints
    /// an empty value when StateAgeSec is null.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("HealthCheckType = ");
        builder.Append((object)CheckType);
        builder.Append(", Error = ");
        builder.Append(Error.ToString());
        builder.Append(", StateAgeSec = ");
        builder.Append(StateAgeSec.ToString());
        return true;
    }
}
