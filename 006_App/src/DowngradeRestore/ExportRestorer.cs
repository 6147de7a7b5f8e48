using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using App.FileListing;
using DowngradeStatePaths;
using Errors;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Updater;

namespace DowngradeRestore
{
  /// <summary>
  /// Rebuilds the machine and per-user state files of a downgrade target from
  /// the <see cref="DowngradeExport"/>. Tenant info, sso config, user profiles
  /// and user configs are written protected; the service context is plain JSON
  /// carrying a protected session; the environment configuration and the
  /// GlobalConfig snapshot are plain JSON.
  /// 
  /// Best-effort throughout: a failure on one field logs and continues, so a
  /// partial restore still leaves the install able to start. Unknown fields
  /// preserved by the source agent's schema are reported, not applied.
  /// </summary>
  public class ExportRestorer : IFileListProvider
  {
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    private readonly StatePaths _paths;

    /// <summary>
    /// A null argument falls back to a default StatePaths, so callers normally pass nothing.
    /// </summary>
    public ExportRestorer(StatePaths paths = null) { _paths = paths ?? new StatePaths(); }

    /// <summary>File names written below a tenant's certificate directory.</summary>
    private static class LayoutFileNames
    {
      public const string PrivateKeyPemFile = "PrivateKey.txt";
      public const string ClientPfxFile = "Client.pfx";
      public const string ClientCertificateFile = "Client.crt";
      public const string RootCertificateFile = "Root.crt";
    }

    /// <summary>JSON keys written by the agent's on-disk session/config formats.</summary>
    private static class FormatJsonKeys
    {
      public const string UserId = "UserID";
      public const string TenantId = "TenantId";
      public const string QuickLoginEnabled = "QuickLoginEnabled";
      public const string DeviceId = "DeviceId";
      public const string ConfigVersionId = "versionId";
      public const string ConfigUserId = "userId";
      public const string ConfigTenantId = "tenantId";
      public const string ConfigDeviceId = "deviceId";
      public const string ProtectedSdpSession = "ProtectedSdpSession";
      public const string EncryptionAlgVersion = "EncryptionAlgVersion";
      public const string OriginalTenantId = "OriginalTenantId";
      public const string InstallationId = "InstallationId";
      public const string SessionUserSid = "SessionUserSid";
      public const string TenantToken = "tenant-token";
      public const string Email = "email";
      public const string SsoClientId = "client_id";
      public const string Auth0ClientId = "auth0_client_id";
    }

    /// <summary>
    /// Restores the machine section, then certificates, then profiles, and returns the field paths
    /// that were not applied; an empty list means everything was applied. Only a bad path, an
    /// unreadable export or a too-new format throws; a failure inside a section is only recorded.
    /// </summary>
    public IReadOnlyList<string> GetFileList(string exportPath)
    {
      // The export's parent directory is what gets verified, not the file itself: for example
      // "C:\x\export.dat" checks "C:\x".
      var root = Path.GetDirectoryName(Path.GetFullPath(exportPath));
      if (string.IsNullOrEmpty(root))
        throw new ArgumentException("Export path has no parent directory: '" + exportPath + "'", nameof(exportPath));

      // Verification runs before anything is read, so a directory that fails the check is never
      // unprotected or parsed.
      _paths.VerifyProtectedExport(root);

      // The whole file is unprotected before JSON parsing; a failure here propagates to the
      // caller, unlike the per-field failures below.
      DowngradeExport export = JsonConvert.DeserializeObject<DowngradeExport>(StringProtection.Unprotect(File.ReadAllText(exportPath)));

      if (export == null)
        throw new DowngradeExportException("Export deserialized to null");
      // Format versions 1 and lower are accepted; anything higher is rejected before any file is
      // written.
      if (export.FormatVersion > 1)
        throw new DowngradeExportException($"Export format version {export.FormatVersion} is newer than supported {1}");

      Logger.Info($"Restoring export (format {export.FormatVersion}, source {export.SourceAgentVersion})");

      // Accumulated across the whole restore so every skipped/unreadable field
      // is reported, including the nested ones the section restorers reject.
      _unreportableFields.Clear();

      // Each section restorer returns quietly on a null section, so a partial export still
      // restores what it has.
      RestoreMachine(export.Machine);
      RestoreCertificates(export.Certificates);
      RestoreProfiles(export.Profiles);

      // Unknown schema fields come first in the result, then the fields that failed during
      // restore.
      var issues = CollectUnknownFields(export);
      issues.AddRange(_unreportableFields);
      if (issues.Count > 0)
        Logger.Warn($"{issues.Count} field(s) could not be restored: {string.Join(", ", issues)}");

      return issues;
    }

    public IEnumerable<string> ListExportFolderFiles(string exportPath)
    {
      return Directory.EnumerateFiles(Path.GetDirectoryName(Path.GetFullPath(exportPath)));
    }

    /// <summary>
    /// Field paths a restore could not apply (undecodable base64, a rejected,
    /// missing or failed section).
    /// </summary>
    private readonly List<string> _unreportableFields = new List<string>();

    private void RestoreMachine(MachineSection machine)
    {
      if (machine == null)
        return;

      // Each field is wrapped separately, so a failure in one is recorded under this label and the
      // rest are still attempted.
      Restore("machine.serviceContext", () => RestoreServiceContext(machine.ServiceContext));
      Restore("machine.tenantInfo", () => RestoreTenantInfo(machine.TenantInfo));
      Restore("machine.ssoConfig", () => RestoreSsoConfig(machine.SsoConfig));
      Restore("machine.environment", () => RestoreEnvironmentConfiguration(machine.Environment));
      Restore("machine.globalConfigMachineSnapshot", () => RestoreGlobalConfigSnapshot(machine.GlobalConfigMachineSnapshot));
    }

    /// <summary>Writes the plain-JSON machine-profile snapshot of GlobalConfig.</summary>
    private void RestoreGlobalConfigSnapshot(JObject snapshot)
    {
      if (snapshot == null)
        return;

      var path = _paths.GetGlobalConfigSnapshotPath();
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      // Newtonsoft.Json.Formatting.None writes the snapshot compactly on a single line.
      File.WriteAllText(path, snapshot.ToString(Newtonsoft.Json.Formatting.None));
      Logger.Info("Restored machine snapshot of GlobalConfig");
    }

    /// <summary>
    /// Writes the service context as plain JSON, with the session protected and
    /// stored under <see cref="FormatJsonKeys.ProtectedSdpSession"/>.
    /// </summary>
    private void RestoreServiceContext(ServiceContextEntry context)
    {
      if (context == null)
        return;

      // An empty or null session becomes a null value under ProtectedSdpSession, not a protected
      // empty string.
      var json = new JObject
      {
        [FormatJsonKeys.DeviceId] = context.DeviceId,
        [FormatJsonKeys.TenantId] = context.TenantId,
        [FormatJsonKeys.OriginalTenantId] = context.OriginalTenantId,
        [FormatJsonKeys.InstallationId] = context.InstallationId,
        [FormatJsonKeys.SessionUserSid] = context.SessionUserSid,
        [FormatJsonKeys.ProtectedSdpSession] = Protect(context.SdpSession)
      };

      var path = _paths.GetServiceContextPath();
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      File.WriteAllText(path, json.ToString());
      Logger.Info("Restored machine service context (session re-protected)");
    }

    private void RestoreTenantInfo(TenantInfoEntry tenantInfo)
    {
      // Without a tenant token nothing is written, and the skip is not recorded as an issue.
      if (tenantInfo == null || string.IsNullOrEmpty(tenantInfo.TenantToken))
        return;

      var json = new JObject
      {
        [FormatJsonKeys.TenantToken] = tenantInfo.TenantToken,
        [FormatJsonKeys.Email] = tenantInfo.Email
      };

      var path = _paths.GetTenantInfoPath();
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      StringProtection.WriteAllText(path, json.ToString());
      Logger.Info("Restored tenant info");
    }

    private void RestoreSsoConfig(SsoConfigEntry ssoConfig)
    {
      // Both client ids are required; if either is missing the file is not written and nothing is
      // recorded.
      if (ssoConfig == null || string.IsNullOrEmpty(ssoConfig.SsoClientId) || string.IsNullOrEmpty(ssoConfig.Auth0ClientId))
        return;

      var json = new JObject
      {
        [FormatJsonKeys.SsoClientId] = ssoConfig.SsoClientId,
        [FormatJsonKeys.Auth0ClientId] = ssoConfig.Auth0ClientId
      };

      var path = _paths.GetSsoConfigPath();
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      StringProtection.WriteAllText(path, json.ToString());
      Logger.Info("Restored sso config");
    }

    /// <summary>Plain JSON in UTF-16, written without protection.</summary>
    private void RestoreEnvironmentConfiguration(JObject environment)
    {
      if (environment == null)
        return;

      var path = _paths.GetEnvironmentPath();
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      // Encoding.Unicode writes UTF-16 little-endian with a byte-order mark, so readers must
      // expect that encoding.
      File.WriteAllText(path, environment.ToString(), System.Text.Encoding.Unicode);
      Logger.Info("Restored environment configuration");
    }

    private void RestoreCertificates(List<CertificateEntry> certificates)
    {
      if (certificates == null)
        return;

      // The index is kept so reported paths line up with the certificates[i] paths from
      // CollectUnknownFields.
      for (int i = 0; i < certificates.Count; i++)
      {
        var cert = certificates[i];
        if (cert == null)
        {
          _unreportableFields.Add($"certificates[{i}]");
          continue;
        }

        // A missing tenant id has no directory to write under.
        if (string.IsNullOrEmpty(cert.TenantId))
          continue;

        var prefix = $"certificates[{i}]";
        // A failure in one certificate is recorded under its own prefix and does not stop the next
        // entry.
        Restore(prefix, () => RestoreCertificate(cert, prefix));
      }
    }

    private void RestoreCertificate(CertificateEntry cert, string fieldPrefix)
    {
      // The directory is named from the hashed tenant id, not from the raw id.
      var tenantDir = _paths.GetCertificateDirectory(cert.TenantId);
      Directory.CreateDirectory(tenantDir);

      // PrivateKey.txt and Client.pfx are written protected; the certificates are raw bytes.
      if (cert.PrivateKeyPem != null)
        StringProtection.WriteAllText(Path.Combine(tenantDir, LayoutFileNames.PrivateKeyPemFile), cert.PrivateKeyPem);

      if (cert.ClientPfxBase64 != null)
      {
        // A corrupt value skips only this file; the other certificate files for the tenant are
        // still written.
        var pfx = DecodeBase64(cert.ClientPfxBase64, fieldPrefix + ".clientPfx");
        if (pfx != null)
          StringProtection.WriteAllBytes(Path.Combine(tenantDir, LayoutFileNames.ClientPfxFile), pfx);
      }

      if (cert.ClientCrtBase64 != null)
      {
        var crt = DecodeBase64(cert.ClientCrtBase64, fieldPrefix + ".clientCrt");
        if (crt != null)
          File.WriteAllBytes(Path.Combine(tenantDir, LayoutFileNames.ClientCertificateFile), crt);
      }

      if (cert.RootCrtBase64 != null)
      {
        var crtBytes = DecodeBase64(cert.RootCrtBase64, fieldPrefix + ".rootCrt");
        if (crtBytes != null)
        {
          var rootCrtPath = Path.Combine(tenantDir, LayoutFileNames.RootCertificateFile);
          File.WriteAllBytes(rootCrtPath, crtBytes);
          // Root.crt stays on disk even if the store import fails; that failure is reported
          // separately as ".rootCrtStore".
          if (!ReimportRootCertificate(rootCrtPath))
            _unreportableFields.Add(fieldPrefix + ".rootCrtStore");
        }
      }

      Logger.Info("Restored device certificate for tenant " + cert.TenantId);
    }

    /// <summary>Decodes a base64 field, or returns <c>null</c> (and records the field) if it is corrupt.</summary>
    private byte[] DecodeBase64(string value, string field)
    {
      // Only FormatException is handled here; any other exception reaches the surrounding Restore
      // wrapper.
      try { return Convert.FromBase64String(value); }
      catch (FormatException ex)
      {
        Logger.Warn(ex, "Failed to decode base64 field '" + field + "'; leaving it unrestored");
        _unreportableFields.Add(field);
        return null;
      }
    }

    /// <summary>
    /// Runs one restorer, turning a failure into a logged, recorded skip so the
    /// remaining fields are still attempted.
    /// </summary>
    private void Restore(string fieldPath, Action restore)
    {
      // Every exception type is caught, so one failing restorer can never abort the whole restore.
      try { restore(); }
      catch (Exception ex)
      {
        Logger.Warn(ex, "Failed to restore '" + fieldPath + "'; continuing with the remaining fields");
        _unreportableFields.Add(fieldPath);
      }
    }

    private void RestoreProfiles(List<ProfileEntry> profiles)
    {
      if (profiles == null)
        return;

      for (int i = 0; i < profiles.Count; i++)
      {
        var profile = profiles[i];

        // The SID becomes a directory name, so it is validated up front rather
        // than letting a path-shaped string through.
        if (profile == null || !StatePaths.IsValidSid(profile.Sid))
        {
          Logger.Warn("Skipping profile with a missing or invalid SID");
          _unreportableFields.Add($"profiles[{i}]");
          continue;
        }

        // The user profile is also written when only a user config exists, because its user and
        // tenant ids fall back to the config's values.
        if (profile.UserProfile?.SdpSession != null || profile.UserConfig != null)
          Restore($"profiles[{i}].userProfile", () => RestoreUserProfile(profile));
        if (profile.UserConfig != null)
          Restore($"profiles[{i}].userConfig", () => RestoreUserConfig(profile));
      }
    }

    /// <summary>
    /// Writes the per-SID UserProfile.json: protected JSON carrying the session
    /// under the <see cref="FormatJsonKeys.ProtectedSdpSession"/> key, with the
    /// user and tenant ids and the constant
    /// <see cref="FormatJsonKeys.EncryptionAlgVersion"/> marker.
    /// </summary>
    private void RestoreUserProfile(ProfileEntry profile)
    {
      var userProfile = profile.UserProfile;
      var json = new JObject
      {
        [FormatJsonKeys.UserId] = userProfile?.UserId ?? profile.UserConfig?.UserId,
        [FormatJsonKeys.TenantId] = userProfile?.TenantId ?? profile.UserConfig?.TenantId,
        [FormatJsonKeys.ProtectedSdpSession] = Protect(userProfile?.SdpSession),
        [FormatJsonKeys.EncryptionAlgVersion] = 1,
        [FormatJsonKeys.QuickLoginEnabled] = userProfile?.QuickLoginEnabled ?? false
      };

      var path = _paths.GetUserProfilePath(profile.Sid);
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      // Unlike the service context, the whole document is protected, and the session inside it is
      // protected as well.
      File.WriteAllText(path, StringProtection.Protect(json.ToString()));
      Logger.Info("Restored user profile session for SID " + profile.Sid);
    }

    /// <summary>The per-SID userConfig.json: JSON written protected.</summary>
    private void RestoreUserConfig(ProfileEntry profile)
    {
      var json = new JObject
      {
        [FormatJsonKeys.ConfigVersionId] = 1,
        [FormatJsonKeys.ConfigUserId] = profile.UserConfig.UserId,
        [FormatJsonKeys.ConfigTenantId] = profile.UserConfig.TenantId,
        [FormatJsonKeys.ConfigDeviceId] = profile.UserConfig.DeviceId
      };

      var path = _paths.GetUserConfigPath(profile.Sid);
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      File.WriteAllText(path, StringProtection.Protect(json.ToString()));
      Logger.Info("Restored user config for SID " + profile.Sid);
    }

    /// <summary>Re-imports Root.crt into the LocalMachine Root store.</summary>
    private bool ReimportRootCertificate(string certPath)
    {
      try
      {
        // Writing to the LocalMachine Root store needs administrative rights; any failure here
        // yields false instead of throwing.
        using (var cert = new X509Certificate2(certPath))
        using (var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
        {
          store.Open(OpenFlags.ReadWrite);
          store.Add(cert);
          Logger.Info("Re-imported Root.crt into LocalMachine Root store");
          return true;
        }
      }
      catch (Exception ex)
      {
        Logger.Warn(ex, "Failed to re-import Root.crt into the Root store");
        return false;
      }
    }

    /// <summary>
    /// Null and empty strings are both treated as absent and stored as null.
    /// </summary>
    private static string Protect(string value) { return !string.IsNullOrEmpty(value) ? StringProtection.Protect(value) : null; }

    /// <summary>
    /// Collects every unknown-field entry the export's schema preserved, keyed
    /// by where it sits, so the import can report what it could not apply.
    /// </summary>
    private static List<string> CollectUnknownFields(DowngradeExport export)
    {
      var issues = new List<string>();

      // Top-level unknown fields have an empty location, so they are reported by key alone.
      AddUnknown(issues, string.Empty, export.UnknownFields);
      AddUnknown(issues, "machine", export.Machine?.UnknownFields);
      AddUnknown(issues, "machine.tenantInfo", export.Machine?.TenantInfo?.UnknownFields);
      AddUnknown(issues, "machine.ssoConfig", export.Machine?.SsoConfig?.UnknownFields);
      AddUnknown(issues, "machine.serviceContext", export.Machine?.ServiceContext?.UnknownFields);

      if (export.Certificates != null)
      {
        for (int i = 0; i < export.Certificates.Count; i++)
          AddUnknown(issues, $"certificates[{i}]", export.Certificates[i]?.UnknownFields);
      }

      if (export.Profiles != null)
      {
        for (int i = 0; i < export.Profiles.Count; i++)
        {
          var profile = export.Profiles[i];
          AddUnknown(issues, $"profiles[{i}]", profile?.UnknownFields);
          AddUnknown(issues, $"profiles[{i}].userProfile", profile?.UserProfile?.UnknownFields);
          AddUnknown(issues, $"profiles[{i}].userConfig", profile?.UserConfig?.UnknownFields);
        }
      }

      return issues;
    }

    private static void AddUnknown(List<string> issues, string location, IDictionary<string, JToken> unknown)
    {
      if (unknown == null)
        return;

      foreach (var key in unknown.Keys)
        issues.Add(string.IsNullOrEmpty(location) ? key : location + "." + key);
    }
  }
}
