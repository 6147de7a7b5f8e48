using System;
using System.IO;
using Newtonsoft.Json;

namespace DorlaTor.Core.Updater;

/// <summary>
/// The persisted marker of a downgrade or rebranding in flight (downgrade-state.json in the
/// product's downgrade working directory); its phase tells a later run where to resume.
/// </summary>
public class DowngradeState
{
    private const string FileName = "downgrade-state.json";

    public string ProductName { get; set; }

    public DowngradePhase Phase { get; set; }

    /// <summary>"rebranding", or null for a downgrade.</summary>
    public string Kind { get; set; }

    public string Reason { get; set; }

    public string LegacyProductName { get; set; }

    public string LegacyInstallDir { get; set; }

    public string ExportPath { get; set; }

    public string TargetVersion { get; set; }

    public bool RebootRequired { get; set; }

    public bool DataRootsRelocated { get; set; }

    public ErrorCode UpdateResult { get; set; }

    public string PreDowngradeManagerUrl { get; set; }

    /// <summary>The product's state, or null when there is none or it cannot be read.</summary>
    public static DowngradeState Read(string productName)
    {
        var path = GetPath(productName);
        try
        {
            return File.Exists(path) ? JsonConvert.DeserializeObject<DowngradeState>(File.ReadAllText(path)) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static void Delete(string productName)
    {
        var path = GetPath(productName);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    public void Save()
    {
        DowngradeConstants.EnsureWorkingDirectory(ProductName);
        File.WriteAllText(GetPath(ProductName), ToJson());
    }

    /// <summary>Reloads the saved fields over this instance.</summary>
    public void Refresh()
    {
        var path = GetPath(ProductName);
        if (File.Exists(path))
        {
            JsonConvert.PopulateObject(File.ReadAllText(path), this);
        }
    }

    /// <summary>The copy of the state a backup check leaves for the older version to validate.</summary>
    public string GetValidationFile()
    {
        return Path.Combine(DowngradeConstants.GetWorkingDirectory(ProductName), "downgrade-state.validation.json");
    }

    public string ToJson()
    {
        return JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
    }

    public string GetAsString(string header)
    {
        return header + " " + JsonConvert.SerializeObject(this);
    }

    private static string GetPath(string productName)
    {
        return Path.Combine(DowngradeConstants.GetWorkingDirectory(productName), FileName);
    }
}
