/*
 * Holds a fixed, read-only table that maps vendor keys to the executable file names of each
 * vendor's processes; every key and name is lowercase, and file names include their extension.
 */
namespace Zenrora.SelfProtection.Events.Filtering;

/// <summary>
/// Hardcoded baseline of antivirus process names grouped by vendor.
/// </summary>
internal static class AntivirusProcessNames
{
    /// <summary>
    /// The dictionary uses the default case-sensitive string comparer, and list lookups compare
    /// exact strings, so keys and names match only in lowercase; each vendor lists between one and
    /// seven names.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> ByVendor = new Dictionary<string, IReadOnlyList<string>>
    {
        ["avast"] = ["avastsvc.exe", "aswengsrv.exe", "aswidsagent.exe"],
        ["bitdefender"] = ["bdagentd.exe", "bdservicehost.exe", "bdwtxag.exe"],
        ["crowdstrike"] = ["csfalconcontainer.exe", "csfalconservice.exe"],
        ["eset"] = ["egui.exe", "eguiproxy.exe", "ekrn.exe"],
        ["harmony"] = ["cpda.exe"],
        ["kaspersky"] = ["avp.exe", "ksde.exe", "ksdeui.exe"],
        ["malwarebytes"] = ["mbam.exe", "mbamservice.exe"],
        ["mcafee"] = ["mcshield.exe", "mmsshost.exe", "modulecoreservice.exe", "protectedmodulehost.exe", "pefservice.exe", "mfeavsvc.exe"],
        ["sentinelone"] = ["sentinelagent.exe", "sentinelagentworker.exe", "sentinelhelperservice.exe", "sentinelservicehost.exe", "sentinelstaticengine.exe", "sentinelstaticenginescanner.exe", "sentinelui.exe"],
        ["symantec_endpoint_protection"] = ["ccsvchst.exe", "sepwscsvc64.exe"],
        ["norton"] = ["nortonsecurity.exe", "nswscsvc.exe"],
        ["webroot"] = ["wrsa.exe", "wrskyclient.x64.exe", "wrcoreservice.x64.exe"],
        ["defender"] = ["msmpeng.exe", "nissrv.exe"]
    };
}
