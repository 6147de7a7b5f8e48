using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using App.Cleanup;
using DowngradeStatePaths;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Updater;

#nullable disable
namespace Downgrade;

/// <summary>
/// Collects machine, per-user and certificate state into a DowngradeExport; DeleteDirectory writes
/// that export to the given path instead of removing anything.
/// </summary>
public class DowngradeExportService : IDirectoryRemover
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    private readonly StatePaths _statePaths;

    public DowngradeExportService(StatePaths statePaths = null)
    {
        _statePaths = statePaths ?? new StatePaths();
    }

    public DowngradeExport BuildExport()
    {
        DowngradeExport export = new DowngradeExport
        {
            FormatVersion = 1,
            CreatedUtc = DateTime.UtcNow.ToString("o"),
            SourceAgentVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(),
            Machine = BuildMachineSection()
        };
        export.Profiles = ReadProfiles();
        // Must run after ReadProfiles, because the owner is found by matching against the
        // profiles' sessions.
        ResolveMachineSessionOwner(export);

        // Case-insensitive so that IDs differing only in case yield one certificate entry, not
        // two.
        HashSet<string> tenantIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddIfPresent(tenantIds, export.Machine?.ServiceContext?.TenantId);
        AddIfPresent(tenantIds, export.Machine?.ServiceContext?.OriginalTenantId);
        // Only UserConfig tenant IDs are collected; a tenant named only in a UserProfile adds no
        // certificates.
        foreach (ProfileEntry profile in export.Profiles)
        {
            AddIfPresent(tenantIds, profile.UserConfig?.TenantId);
        }

        // Runs last, since tenant IDs come from both the machine section and every profile.
        export.Certificates = ReadCertificates(tenantIds);
        Log.Info($"Export built: profiles={export.Profiles.Count}, certificates={export.Certificates.Count}, " + $"tenants={tenantIds.Count}");
        return export;
    }

    public void DeleteDirectory(string path)
    {
        // The whole export is serialized and protected as one string before any directory or file
        // is touched, so a failure while building leaves no partial file.
        string content = StringProtection.Protect(JsonConvert.SerializeObject(BuildExport(), Newtonsoft.Json.Formatting.None));
        string directory = Path.GetDirectoryName(path);
        // A bare file name has no directory part, and creating an empty directory path would
        // throw.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(path, content);
        Log.Info("Downgrade export written to " + path);
    }

    public IEnumerable<string> ListEntries(string path)
    {
        return Directory.EnumerateFileSystemEntries(path);
    }

    public void Remove(string path)
    {
        if (Directory.Exists(path))
        {
            Directory.Delete(path, true);
            Log.Info("Removed " + path);
        }
    }

    private MachineSection BuildMachineSection()
    {
        ServiceContextEntry serviceContext = ReadServiceContext();
        return new MachineSection
        {
            ServiceContext = serviceContext,
            TenantInfo = ReadTenantInfo(serviceContext?.TenantId),
            SsoConfig = ReadSsoConfig(),
            Environment = StatePaths.ReadPlainJson(_statePaths.GetEnvironmentPath()),
            GlobalConfigMachineSnapshot = StatePaths.ReadPlainJson(_statePaths.GetGlobalConfigSnapshotPath())
        };
    }

    private ServiceContextEntry ReadServiceContext()
    {
        JObject json = StatePaths.ReadPlainJson(_statePaths.GetServiceContextPath());
        if (json == null)
        {
            Log.Warn("Service context state not found; machine session will not be exported");
            return null;
        }

        return new ServiceContextEntry
        {
            DeviceId = json.Value<string>("DeviceId"),
            TenantId = json.Value<string>("TenantId"),
            OriginalTenantId = json.Value<string>("OriginalTenantId"),
            InstallationId = json.Value<string>("InstallationId"),
            SessionUserSid = json.Value<string>("SessionUserSid"),
            SdpSession = UnprotectOrNull(json.Value<string>("ProtectedSdpSession"))
        };
    }

    /// <summary>
    /// Returns null when the protected tenant file cannot be read as JSON.
    /// </summary>
    private TenantInfoEntry ReadTenantInfo(string tenantId)
    {
        JObject json = StatePaths.ReadProtectedJson(_statePaths.GetTenantInfoPath());
        if (json == null)
        {
            return null;
        }

        return new TenantInfoEntry
        {
            TenantToken = json.Value<string>("tenant-token"),
            Email = json.Value<string>("email"),
            TenantId = tenantId
        };
    }

    private SsoConfigEntry ReadSsoConfig()
    {
        JObject json = StatePaths.ReadProtectedJson(_statePaths.GetSsoConfigPath());
        if (json == null)
        {
            return null;
        }

        return new SsoConfigEntry
        {
            SsoClientId = json.Value<string>("client_id"),
            Auth0ClientId = json.Value<string>("auth0_client_id")
        };
    }

    private List<ProfileEntry> ReadProfiles()
    {
        List<ProfileEntry> profiles = new List<ProfileEntry>();
        foreach (string sid in _statePaths.EnumerateProfileSids())
        {
            JObject userProfile = StatePaths.ReadProtectedJson(_statePaths.GetUserProfilePath(sid));
            JObject userConfig = StatePaths.ReadProtectedJson(_statePaths.GetUserConfigPath(sid));
            // A SID with neither file is skipped; one file alone still yields an entry, with the
            // other part left null.
            if (userProfile == null && userConfig == null)
            {
                continue;
            }

            ProfileEntry profile = new ProfileEntry { Sid = sid };
            if (userProfile != null)
            {
                profile.UserProfile = new UserProfileEntry
                {
                    SdpSession = UnprotectOrNull(userProfile.Value<string>("ProtectedSdpSession")),
                    UserId = userProfile.Value<string>("UserID"),
                    TenantId = userProfile.Value<string>("TenantId"),
                    QuickLoginEnabled = userProfile.Value<bool?>("QuickLoginEnabled").GetValueOrDefault()
                };
            }

            if (userConfig != null)
            {
                profile.UserConfig = new UserConfigEntry
                {
                    UserId = userConfig.Value<string>("userId"),
                    TenantId = userConfig.Value<string>("tenantId"),
                    DeviceId = userConfig.Value<string>("deviceId")
                };
            }

            profiles.Add(profile);
        }

        return profiles;
    }

    /// <summary>
    /// Fills SessionUserSid only when it is empty and a machine session exists, by finding the
    /// single profile holding the same decrypted session.
    /// </summary>
    private static void ResolveMachineSessionOwner(DowngradeExport export)
    {
        ServiceContextEntry context = export.Machine?.ServiceContext;
        // An SID already present is kept; without a session there is nothing to compare.
        if (context == null || !string.IsNullOrEmpty(context.SessionUserSid) || string.IsNullOrEmpty(context.SdpSession))
        {
            return;
        }

        List<ProfileEntry> matches = export.Profiles
            .Where(profile => profile.UserProfile?.SdpSession == context.SdpSession)
            .ToList();
        // Zero or several matches leave the owner unset rather than guessing one.
        if (matches.Count != 1)
        {
            Log.Warn($"Machine session owner unresolved: {matches.Count} profiles match the machine session");
            return;
        }

        context.SessionUserSid = matches[0].Sid;
        Log.Info("Machine session owner resolved to SID " + matches[0].Sid);
    }

    private List<CertificateEntry> ReadCertificates(IEnumerable<string> tenantIds)
    {
        List<CertificateEntry> certificates = new List<CertificateEntry>();
        foreach (string tenantId in tenantIds)
        {
            string directory = _statePaths.GetCertificateDirectory(tenantId);
            string privateKeyPath = Path.Combine(directory, "PrivateKey.txt");
            string clientPfxPath = Path.Combine(directory, "Client.pfx");
            // A tenant is exported only when a private key or PFX exists; certificate files alone
            // are skipped.
            if (!File.Exists(privateKeyPath) && !File.Exists(clientPfxPath))
            {
                continue;
            }

            string clientCrtPath = Path.Combine(directory, "Client.crt");
            string rootCrtPath = Path.Combine(directory, "Root.crt");
            certificates.Add(new CertificateEntry
            {
                TenantId = tenantId,
                Scope = "machine",
                PrivateKeyPem = ReadProtectedText(privateKeyPath),
                ClientPfxBase64 = ReadProtectedBytesAsBase64(clientPfxPath),
                ClientCrtBase64 = StatePaths.ReadFileAsBase64(clientCrtPath),
                RootCrtBase64 = StatePaths.ReadFileAsBase64(rootCrtPath)
            });
            Log.Info("Exported device certificate for tenant " + tenantId);
        }

        return certificates;
    }

    private static void AddIfPresent(HashSet<string> set, string value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            set.Add(value);
        }
    }

    /// <summary>
    /// Any failure to unprotect turns into null plus a warning, so one bad value does not stop the
    /// export.
    /// </summary>
    private static string UnprotectOrNull(string protectedValue)
    {
        if (string.IsNullOrEmpty(protectedValue))
        {
            return null;
        }

        try
        {
            return StringProtection.Unprotect(protectedValue);
        }
        catch (Exception ex)
        {
            Log.Warn(ex, "Failed to unprotect a session value during export");
            return null;
        }
    }

    /// <summary>
    /// Missing file or read failure both yield null; the caller cannot tell them apart.
    /// </summary>
    private static string ReadProtectedText(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            return StringProtection.ReadAllText(path);
        }
        catch (Exception ex)
        {
            Log.Warn(ex, "Failed to read protected text at " + path);
            return null;
        }
    }

    /// <summary>
    /// The bytes are unprotected before Base64 encoding, so the export holds the plain PFX within
    /// the export's own protection.
    /// </summary>
    private static string ReadProtectedBytesAsBase64(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            return Convert.ToBase64String(StringProtection.ReadAllBytes(path));
        }
        catch (Exception ex)
        {
            Log.Warn(ex, "Failed to read protected bytes at " + path);
            return null;
        }
    }
}
