using System;
using System.Linq;

namespace DorlaTor.Core.Updater;

/// <summary>
/// What the updater is asked to do: the service writes it as callargs.json for /update:, the
/// updater builds it from its other verbs. Extra command-line arguments are kept in
/// <see cref="CallTypeSettings"/> as space-separated flags (DOWNGRADE=1) and settings
/// (TARGET_PRODUCT=name).
/// </summary>
public class UpdaterParams
{
    public UpdaterCallType CallType { get; set; }

    public string ZipFile { get; set; }

    public string ProductName { get; set; }

    public string InstallationDirectory { get; set; }

    /// <summary>Target file of /backupconfig: and source of /restoreconfig:.</summary>
    public string ExportPath { get; set; }

    public string CallTypeSettings { get; set; }

    public string NewVersion { get; set; }

    /// <summary>The update's files, relative to the installation directory.</summary>
    public string[] Files { get; set; }

    public bool IsManualUpdate { get; set; }

    public string VersionBeforeUpdate { get; set; }

    public string TargetVersion { get; set; }

    public bool? ShouldMigrate { get; set; }

    /// <summary>True when a call-type setting equals the flag, ignoring case (DOWNGRADE=1).</summary>
    public bool HasCallTypeFlag(string flag)
    {
        return GetCallTypeTokens().Any(token => string.Equals(token, flag, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The value after "NAME=" in the call-type settings, or null when the setting is absent.</summary>
    public string GetCallTypeSetting(string name)
    {
        var prefix = name + "=";
        var token = GetCallTypeTokens().FirstOrDefault(t => t.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        return token?.Substring(prefix.Length);
    }

    private string[] GetCallTypeTokens()
    {
        return (CallTypeSettings ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
    }
}
