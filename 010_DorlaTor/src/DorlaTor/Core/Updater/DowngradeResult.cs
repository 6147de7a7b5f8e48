using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace DorlaTor.Core.Updater;

/// <summary>
/// Outcome of a downgrade or rebranding, left by the updater for the agent to report once
/// (downgrade-result.json in the product's downgrade working directory).
/// </summary>
public class DowngradeResult
{
    private const string FileName = "downgrade-result.json";

    public bool Succeeded { get; set; }

    /// <summary>The failed step ("backup", "format", "install", "uninstall"...), null on success.</summary>
    public string Reason { get; set; }

    public string Kind { get; set; }

    public bool DataRootsRelocated { get; set; }

    /// <summary>Export fields the restore could not apply.</summary>
    public IReadOnlyList<string> UnrestoredFields { get; set; }

    /// <summary>The same fields under the name the agent uses.</summary>
    [JsonIgnore]
    public IReadOnlyList<string> UnrestorableFields
    {
        get => UnrestoredFields;
        set => UnrestoredFields = value;
    }

    public void Save(string productName)
    {
        DowngradeConstants.EnsureWorkingDirectory(productName);
        File.WriteAllText(GetPath(productName), JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented));
    }

    public static DowngradeResult Read(string productName)
    {
        var path = GetPath(productName);
        return File.Exists(path) ? JsonConvert.DeserializeObject<DowngradeResult>(File.ReadAllText(path)) : null;
    }

    public static void Delete(string productName)
    {
        var path = GetPath(productName);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    private static string GetPath(string productName)
    {
        return Path.Combine(DowngradeConstants.GetWorkingDirectory(productName), FileName);
    }
}
