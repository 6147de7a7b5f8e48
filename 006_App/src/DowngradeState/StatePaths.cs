using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using Newtonsoft.Json.Linq;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Updater;

namespace DowngradeStatePaths
{
  /// <summary>Resolves and reads the state files a downgrade exports and restores.</summary>
  public class StatePaths
  {
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private readonly string _sharedDirectory;
    private readonly string _serviceDirectory;
    private readonly string _environmentDirectory;
    private readonly string _certificateRoot;

    /// <summary>The agent's own layout: state in the service's AppData folder, environment.json in
    /// the installation directory, tenant certificates below ProgramData.</summary>
    public StatePaths(string installationDirectory = null)
      : this(DorlaTorProcess.GetSvcAppDataDirectory(), DorlaTorProcess.GetSvcAppDataDirectory(),
          installationDirectory ?? DorlaTorProcess.GetInstallationDirectory(), DorlaTorProcess.GetProgramDataDirectory())
    {
    }

    public StatePaths(string sharedDirectory, string serviceDirectory, string environmentDirectory, string certificateRoot)
    {
      _sharedDirectory = sharedDirectory;
      _serviceDirectory = serviceDirectory;
      _environmentDirectory = environmentDirectory;
      _certificateRoot = certificateRoot;
    }

    /// <summary>
    /// Virtual, so the verification step can be replaced in a subclass.
    /// </summary>
    public virtual void VerifyProtectedExport(string directory)
    {
      DowngradeConstants.VerifyProtected(directory);
    }

    public string GetServiceContextPath()
    {
      return Path.Combine(_serviceDirectory, "ServiceContextState.json");
    }

    public string GetTenantInfoPath()
    {
      return Path.Combine(_sharedDirectory, "tenant-info.json");
    }

    public string GetSsoConfigPath()
    {
      return Path.Combine(_serviceDirectory, "sso-config.json");
    }

    public string GetGlobalConfigSnapshotPath()
    {
      return Path.Combine(_serviceDirectory, "GlobalConfigMachineSnapshot.json");
    }

    public string GetEnvironmentPath()
    {
      return Path.Combine(_environmentDirectory, "environment.json");
    }

    public string GetUserProfilePath(string sid)
    {
      // User profiles live under the shared directory, while user configs live under the service
      // directory, both in a folder named by SID.
      return Path.Combine(_sharedDirectory, sid, "UserProfile.json");
    }

    public string GetUserConfigPath(string sid)
    {
      return Path.Combine(_serviceDirectory, sid, "userConfig.json");
    }

    public string GetCertificateDirectory(string tenantId)
    {
      // The tenant id is hashed before use, so a raw id never appears as a directory name.
      return Path.Combine(_certificateRoot, TenantDirectoryHelper.GetHashedTenantId(tenantId));
    }

    /// <summary>Collects the SID-named profile directories below the shared and service directories.</summary>
    public IReadOnlyCollection<string> EnumerateProfileSids()
    {
      // Case-insensitive, so a SID present in both directories, even in different casing, is
      // listed once.
      var sids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (var directory in new[] { _sharedDirectory, _serviceDirectory })
      {
        if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
          continue;

        // Each directory is handled separately, so a failure in one still returns the SIDs found
        // in the other.
        try
        {
          foreach (var subDirectory in Directory.EnumerateDirectories(directory))
          {
            var name = Path.GetFileName(subDirectory);
            // Only names that parse as SIDs count, so unrelated folders are ignored.
            if (IsValidSid(name))
              sids.Add(name);
          }
        }
        catch (Exception ex)
        {
          Logger.Warn(ex, "Failed to enumerate profile SIDs under " + directory);
        }
      }

      return sids;
    }

    /// <summary>
    /// A string is valid only if SecurityIdentifier accepts it, which rejects path-like names such
    /// as "..".
    /// </summary>
    public static bool IsValidSid(string sid)
    {
      if (string.IsNullOrEmpty(sid))
        return false;

      try
      {
        new SecurityIdentifier(sid);
        return true;
      }
      catch (ArgumentException)
      {
        return false;
      }
    }

    /// <summary>
    /// Returns null both when the file is missing and when it cannot be read or parsed, so callers
    /// cannot tell the two apart.
    /// </summary>
    public static JObject ReadProtectedJson(string path)
    {
      if (!File.Exists(path))
        return null;

      try
      {
        return JObject.Parse(StringProtection.ReadAllText(path));
      }
      catch (Exception ex)
      {
        Logger.Warn(ex, "Failed to read protected json at " + path);
        return null;
      }
    }

    public static JObject ReadPlainJson(string path)
    {
      if (!File.Exists(path))
        return null;

      try
      {
        return JObject.Parse(File.ReadAllText(path));
      }
      catch (Exception ex)
      {
        Logger.Warn(ex, "Failed to read plain json at " + path);
        return null;
      }
    }

    /// <summary>
    /// Returns null for a missing or unreadable file; an empty file gives an empty string.
    /// </summary>
    public static string ReadFileAsBase64(string path)
    {
      if (!File.Exists(path))
        return null;

      try
      {
        return Convert.ToBase64String(File.ReadAllBytes(path));
      }
      catch (Exception ex)
      {
        Logger.Warn(ex, "Failed to read bytes at " + path);
        return null;
      }
    }
  }
}
