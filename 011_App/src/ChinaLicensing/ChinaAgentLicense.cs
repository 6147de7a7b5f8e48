using System;
using NLog;
using Readiness;
using DorlaTor.Core;

namespace ChinaLicensing;

/// <summary>
/// Process-wide answer to "is this an AgentInChina install".
/// Read once at construction from the product registry install parameter @c AgentInChina.
///
/// Fail-closed: any read failure -> not China.
/// </summary>
public sealed class ChinaAgentLicense : IReadinessProbe
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private readonly bool _licensed;

    public ChinaAgentLicense()
    {
        // The value is fixed for the life of the instance; later registry edits are not seen until
        // a new instance is built.
        _licensed = Evaluate();
    }

    public bool IsReady => _licensed;

    private static bool Evaluate()
    {
        try
        {
            object agentInChina = RegistryManager.GetValue(DorlaTorProcess.ProductRegistryPath, "AgentInChina");
            // A missing value (null) is not-licensed; any other object is judged by its string
            // form, so an integer 1 passes as "1".
            return agentInChina != null && ParseLicenseValue(agentInChina.ToString());
        }
        catch (Exception ex)
        {
            // Fail-closed: an unreadable claim must not switch the agent into China mode.
            Logger.Warn(ex, "Failed to read the agentInChina install parameter; fail-closed to not-licensed");
            return false;
        }
    }

    /// <summary>Accepts "true", "on", "1" or "yes" only (case-insensitive, tolerant of
    /// surrounding whitespace); anything else (absent, unparseable, "false", 0) is
    /// not-licensed.</summary>
    internal static bool ParseLicenseValue(string value)
    {
        // Null, empty and whitespace-only values are not-licensed before any comparison.
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        string v = value.Trim();
        return v.Equals("true", StringComparison.OrdinalIgnoreCase) ||
               v.Equals("on", StringComparison.OrdinalIgnoreCase) ||
               v.Equals("1", StringComparison.OrdinalIgnoreCase) ||
               v.Equals("yes", StringComparison.OrdinalIgnoreCase);
    }
}
