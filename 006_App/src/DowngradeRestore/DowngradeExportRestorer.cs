/*
 * Reads a protected JSON export, rejects format versions above 1, then writes its machine
 * settings, per-tenant certificate files and per-SID user files to paths supplied by a
 * RestorePaths instance. GetMembers drives the run: it hands the export's directory to that
 * RestorePaths before anything is written, then restores the machine section, certificates and
 * profiles in that order. Failed steps and rejected entries are appended to the shared
 * skippedFields list rather than stopping the run. The returned list holds the export's unknown
 * field names followed by those skipped entries.
 */
namespace DowngradeRestore;

using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using App.Lookup;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Updater;

public class DowngradeExportRestorer : IGroupLookup
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();

    private readonly RestorePaths paths;

    /// <summary>
    /// Collects the names of entries dropped during one GetMembers run; it is cleared at the start
    /// of each run and read back at the end, so overlapping runs on the same instance would mix
    /// their entries.
    /// </summary>
    private readonly List<string> skippedFields;

    public DowngradeExportRestorer(RestorePaths restorePaths = null)
    {
        skippedFields = new List<string>();
        // A null argument falls back to a default RestorePaths, so every path getter used below
        // has an instance to call.
        paths = restorePaths ?? new RestorePaths();
    }

    /// <summary>
    /// Restores a downgrade export onto this machine. The machine section, certificates and
    /// profiles are written back, sessions are re-protected for this machine and the Root
    /// certificate is re-imported into the LocalMachine Root store. A field that cannot be
    /// restored is skipped so the remaining fields still land; the returned list names every
    /// skipped field together with every unknown field found in the export.
    /// </summary>
    public IReadOnlyList<string> GetMembers(string exportPath)
    {
        // GetFullPath runs first so a bare file name such as export.json resolves against the
        // current directory and still has a parent; only a root path leaves the directory empty
        // and reaches the exception.
        string directoryName = Path.GetDirectoryName(Path.GetFullPath(exportPath));
        if (string.IsNullOrEmpty(directoryName))
        {
            throw new ArgumentException("Export path has no parent directory: '" + exportPath + "'", "exportPath");
        }

        // The export's folder is handed to paths before deserialization and before any of the path
        // getters below are called.
        paths.RcDSBWP7HH(directoryName);
        // The file text is passed through StringProtection.Unprotect and only then parsed as JSON;
        // an exception from either step is not caught here and propagates to the caller.
        DowngradeExport downgradeExport = JsonConvert.DeserializeObject<DowngradeExport>(
            StringProtection.Unprotect(File.ReadAllText(exportPath)));
        if (downgradeExport == null)
        {
            throw new RestoreException("Export deserialized to null");
        }

        // Only versions up to 1 are accepted: an export with FormatVersion 2 throws here before
        // anything is written, while 0 and 1 continue.
        if (downgradeExport.FormatVersion > 1)
        {
            throw new RestoreException(
                $"Export format version {downgradeExport.FormatVersion} is newer than supported {1}");
        }

        Log.Info((string)$"Restoring export (format {downgradeExport.FormatVersion}, source {downgradeExport.SourceAgentVersion})");
        // Clearing happens after validation and before the first write, so entries from an earlier
        // run on this instance do not leak into this result.
        skippedFields.Clear();
        RestoreMachine(downgradeExport.Machine);
        RestoreCertificates(downgradeExport.Certificates);
        RestoreProfiles(downgradeExport.Profiles);
        // Unknown fields come first and skipped fields follow; an export with one extra root key
        // and a bad Client.pfx in its first certificate yields that key, then
        // certificates[0].clientPfx.
        var list = CollectUnknownFields(downgradeExport);
        list.AddRange(skippedFields);
        if (list.Count > 0)
        {
            Log.Warn((string)$"{list.Count} field(s) could not be restored: {string.Join(", ", list)}");
        }

        return list;
    }

    private void RestoreMachine(MachineSection machine)
    {
        if (machine == null)
        {
            return;
        }

        // Each machine part gets its own TryRestore, so a failure writing the service context is
        // recorded as machine.serviceContext while tenant info, sso config and environment are
        // still written.
        TryRestore("machine.serviceContext", delegate
        {
            RestoreServiceContext(machine.ServiceContext);
        });
        TryRestore("machine.tenantInfo", delegate
        {
            RestoreTenantInfo(machine.TenantInfo);
        });
        TryRestore("machine.ssoConfig", delegate
        {
            RestoreSsoConfig(machine.SsoConfig);
        });
        TryRestore("machine.environment", delegate
        {
            RestoreEnvironment(machine.Environment);
        });
    }

    private void RestoreServiceContext(ServiceContextEntry entry)
    {
        if (entry == null)
        {
            return;
        }

        // The session is re-protected for this machine while the identifiers are copied unchanged;
        // an empty session becomes a JSON null under ProtectedSdpSession.
        JObject jObject = new JObject
        {
            ["DeviceId"] = entry.DeviceId,
            ["TenantId"] = entry.TenantId,
            ["OriginalTenantId"] = entry.OriginalTenantId,
            ["InstallationId"] = entry.InstallationId,
            ["SessionUserSid"] = entry.SessionUserSid,
            ["ProtectedSdpSession"] = ReprotectSession(entry.SdpSession)
        };
        // Only the parent directory is created because the getter's result is used as a file path;
        // this document is written as plain JSON text, unlike the tenant and sso files, which go
        // through StringProtection.WriteAllText.
        string text = paths.uLSNq53XIs();
        Directory.CreateDirectory(Path.GetDirectoryName(text));
        File.WriteAllText(text, jObject.ToString());
        Log.Info("Restored machine service context (session re-protected)");
    }

    private void RestoreTenantInfo(TenantInfoEntry entry)
    {
        // An entry without a token is left out silently and is not recorded in skippedFields.
        if (entry == null || string.IsNullOrEmpty(entry.TenantToken))
        {
            return;
        }

        JObject jObject = new JObject
        {
            ["tenant-token"] = entry.TenantToken,
            ["email"] = entry.Email
        };
        string text = paths.K5lN3DksEb();
        Directory.CreateDirectory(Path.GetDirectoryName(text));
        StringProtection.WriteAllText(text, jObject.ToString());
        Log.Info("Restored tenant info");
    }

    private void RestoreSsoConfig(SsoConfigEntry entry)
    {
        // Both client ids must be present; if either is empty, nothing is written and nothing is
        // recorded.
        if (entry == null || string.IsNullOrEmpty(entry.SsoClientId) || string.IsNullOrEmpty(entry.Auth0ClientId))
        {
            return;
        }

        JObject jObject = new JObject
        {
            ["ssoClientID"] = entry.SsoClientId,
            ["auth0ClientID"] = entry.Auth0ClientId
        };
        string text = paths.UyxNotOix9();
        Directory.CreateDirectory(Path.GetDirectoryName(text));
        StringProtection.WriteAllText(text, jObject.ToString());
        Log.Info("Restored sso config");
    }

    private void RestoreEnvironment(JObject environment)
    {
        if (environment == null)
        {
            return;
        }

        string text = paths.OfyN1lDTZ0();
        Directory.CreateDirectory(Path.GetDirectoryName(text));
        // Encoding.Unicode writes the environment JSON as UTF-16 little-endian with a byte order
        // mark, not the default UTF-8 of the other plain writes.
        File.WriteAllText(text, environment.ToString(), Encoding.Unicode);
        Log.Info("Restored environment configuration");
    }

    private void RestoreCertificates(List<CertificateEntry> certificates)
    {
        if (certificates == null)
        {
            return;
        }

        for (int i = 0; i < certificates.Count; i++)
        {
            var cert = certificates[i];
            // A null entry is reported by its index, for example certificates[3], because nothing
            // in it can be restored.
            if (cert == null)
            {
                skippedFields.Add($"certificates[{i}]");
                continue;
            }

            // An entry with no tenant id has no target folder and is skipped without being
            // reported.
            if (string.IsNullOrEmpty(cert.TenantId))
            {
                continue;
            }

            string prefix = $"certificates[{i}]";
            // cert and prefix are declared inside the loop, so each delegate sees its own entry;
            // an exception inside RestoreCertificate is recorded under certificates[i], and files
            // written before it stay on disk.
            TryRestore(prefix, delegate { RestoreCertificate(cert, prefix); });
        }
    }

    private void RestoreCertificate(CertificateEntry entry, string prefix)
    {
        // Unlike the other getters, this result is created as a directory itself, and the
        // certificate files are placed inside it.
        string text = paths.vP1N9l3tkV(entry.TenantId);
        Directory.CreateDirectory(text);
        // Each part is optional and independent: a null value is skipped, and a bad base64 value
        // drops only that file and records a suffixed name such as certificates[0].clientCrt.
        if (entry.PrivateKeyPem != null)
        {
            // The private key and Client.pfx go through StringProtection writers, while Client.crt
            // and Root.crt are written as raw bytes.
            StringProtection.WriteAllText(Path.Combine(text, "PrivateKey.txt"), entry.PrivateKeyPem);
        }

        if (entry.ClientPfxBase64 != null)
        {
            byte[] bytes2 = DecodeBase64(entry.ClientPfxBase64, prefix + ".clientPfx");
            if (bytes2 != null)
            {
                StringProtection.WriteAllBytes(Path.Combine(text, "Client.pfx"), bytes2);
            }
        }

        if (entry.ClientCrtBase64 != null)
        {
            byte[] bytes3 = DecodeBase64(entry.ClientCrtBase64, prefix + ".clientCrt");
            if (bytes3 != null)
            {
                File.WriteAllBytes(Path.Combine(text, "Client.crt"), bytes3);
            }
        }

        if (entry.RootCrtBase64 != null)
        {
            byte[] bytes4 = DecodeBase64(entry.RootCrtBase64, prefix + ".rootCrt");
            if (bytes4 != null)
            {
                string text2 = Path.Combine(text, "Root.crt");
                File.WriteAllBytes(text2, bytes4);
                // Root.crt stays on disk even when the store import fails; the failure is recorded
                // as a separate rootCrtStore entry, and the rest of the certificate entry still
                // counts as restored.
                if (!ImportRootCertificate(text2))
                {
                    skippedFields.Add(prefix + ".rootCrtStore");
                }
            }
        }

        Log.Info("Restored device certificate for tenant " + entry.TenantId);
    }

    private byte[] DecodeBase64(string value, string prefix)
    {
        try
        {
            // Only FormatException is handled, so a malformed value, such as one whose length is
            // not a multiple of four, yields null and a skipped entry, while other exceptions
            // reach TryRestore.
            return Convert.FromBase64String(value);
        }
        catch (FormatException ex)
        {
            Log.Warn((Exception)ex, "Failed to decode base64 field '" + prefix + "'; leaving it unrestored");
            skippedFields.Add(prefix);
            return null;
        }
    }

    /// <summary>
    /// Runs one restore step. A failure is logged and recorded under the field name, so the
    /// remaining fields are still restored.
    /// </summary>
    private void TryRestore(string field, Action restore)
    {
        try
        {
            // Catching Exception turns any failure, including IO and access errors, into a skipped
            // field; writes the action finished before failing are not undone.
            restore();
        }
        catch (Exception ex)
        {
            Log.Warn(ex, "Failed to restore '" + field + "'; continuing with the remaining fields");
            skippedFields.Add(field);
        }
    }

    private void RestoreProfiles(List<ProfileEntry> profiles)
    {
        if (profiles == null)
        {
            return;
        }

        for (int i = 0; i < profiles.Count; i++)
        {
            var profile = profiles[i];
            string prefix = $"profiles[{i}]";
            // A null profile, or one whose Sid RestorePaths.ymUN5J6Hog rejects, is recorded as
            // profiles[i] and none of its files are written, since both file paths are keyed by
            // the Sid.
            if (profile == null || !RestorePaths.ymUN5J6Hog(profile.Sid))
            {
                Log.Warn("Skipping profile with a missing or invalid SID");
                skippedFields.Add(prefix);
                continue;
            }

            // The profile file is also written when only UserConfig exists, giving it the user and
            // tenant ids from UserConfig and a null session.
            if (profile.UserProfile?.SdpSession != null || profile.UserConfig != null)
            {
                TryRestore(prefix + ".userProfile", delegate
                {
                    RestoreUserProfile(profile);
                });
            }

            // Profile and config are separate steps, so a failure in one does not stop the other.
            if (profile.UserConfig != null)
            {
                TryRestore(prefix + ".userConfig", delegate
                {
                    RestoreUserConfig(profile);
                });
            }
        }
    }

    private void RestoreUserProfile(ProfileEntry entry)
    {
        // Each id prefers UserProfile and falls back to UserConfig; QuickLoginEnabled defaults to
        // false, and EncryptionAlgVersion is always written as 1.
        JObject jObject = new JObject
        {
            ["UserID"] = entry.UserProfile?.UserId ?? entry.UserConfig?.UserId,
            ["TenantId"] = entry.UserProfile?.TenantId ?? entry.UserConfig?.TenantId,
            ["ProtectedSdpSession"] = ReprotectSession(entry.UserProfile?.SdpSession),
            ["EncryptionAlgVersion"] = 1,
            ["QuickLoginEnabled"] = entry.UserProfile?.QuickLoginEnabled ?? false
        };
        string text = paths.OH9EGIGRD(entry.Sid);
        Directory.CreateDirectory(Path.GetDirectoryName(text));
        // The session value is already protected inside the JSON, and the whole document is
        // protected again before it is written.
        File.WriteAllText(text, StringProtection.Protect(jObject.ToString()));
        Log.Info("Restored user profile session for SID " + entry.Sid);
    }

    private void RestoreUserConfig(ProfileEntry entry)
    {
        // UserConfig is non-null here because RestoreProfiles only schedules this step when it is
        // present.
        JObject jObject = new JObject
        {
            ["versionId"] = 1,
            ["userId"] = entry.UserConfig.UserId,
            ["tenantId"] = entry.UserConfig.TenantId,
            ["deviceId"] = entry.UserConfig.DeviceId
        };
        string text = paths.r7kzbKjw0(entry.Sid);
        Directory.CreateDirectory(Path.GetDirectoryName(text));
        File.WriteAllText(text, StringProtection.Protect(jObject.ToString()));
        Log.Info("Restored user config for SID " + entry.Sid);
    }

    private bool ImportRootCertificate(string path)
    {
        try
        {
            using X509Certificate2 certificate = new X509Certificate2(path);
            using X509Store x509Store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            // ReadWrite is needed to add to the store; any exception from loading the file,
            // opening the store or adding the certificate makes this method return false instead
            // of throwing.
            x509Store.Open(OpenFlags.ReadWrite);
            x509Store.Add(certificate);
            Log.Info("Re-imported Root.crt into LocalMachine Root store");
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn(ex, "Failed to re-import Root.crt into the Root store");
            return false;
        }
    }

    /// <summary>
    /// Re-protects the session for this machine; an empty session yields null.
    /// </summary>
    private static string ReprotectSession(string session)
    {
        if (string.IsNullOrEmpty(session))
        {
            return null;
        }

        return StringProtection.Protect(session);
    }

    /// <summary>
    /// Names every unknown field preserved in the export's <c>UnknownFields</c> bags, prefixed
    /// with the path of the section that holds it.
    /// </summary>
    private static List<string> CollectUnknownFields(DowngradeExport export)
    {
        List<string> list = new List<string>();
        // Root-level keys get an empty prefix and appear bare, while nested ones are dotted, so
        // key extra in the third profile's userConfig becomes profiles[2].userConfig.extra.
        AddUnknownFields(list, string.Empty, export.UnknownFields);
        // Environment is not scanned; a missing section or a null list entry passes null and adds
        // nothing.
        AddUnknownFields(list, "machine", export.Machine?.UnknownFields);
        AddUnknownFields(list, "machine.tenantInfo", export.Machine?.TenantInfo?.UnknownFields);
        AddUnknownFields(list, "machine.ssoConfig", export.Machine?.SsoConfig?.UnknownFields);
        AddUnknownFields(list, "machine.serviceContext", export.Machine?.ServiceContext?.UnknownFields);
        if (export.Certificates != null)
        {
            for (int i = 0; i < export.Certificates.Count; i++)
            {
                AddUnknownFields(list, $"certificates[{i}]", export.Certificates[i]?.UnknownFields);
            }
        }

        if (export.Profiles != null)
        {
            for (int j = 0; j < export.Profiles.Count; j++)
            {
                ProfileEntry profileEntry = export.Profiles[j];
                AddUnknownFields(list, $"profiles[{j}]", profileEntry?.UnknownFields);
                AddUnknownFields(list, $"profiles[{j}].userProfile", profileEntry?.UserProfile?.UnknownFields);
                AddUnknownFields(list, $"profiles[{j}].userConfig", profileEntry?.UserConfig?.UnknownFields);
            }
        }

        return list;
    }

    private static void AddUnknownFields(List<string> list, string prefix, IDictionary<string, JToken> unknownFields)
    {
        if (unknownFields == null)
        {
            return;
        }

        foreach (string key in unknownFields.Keys)
        {
            // The prefix keeps equal key names from different sections apart, so the same key
            // under two certificates appears twice with different indices.
            list.Add(string.IsNullOrEmpty(prefix) ? key : prefix + "." + key);
        }
    }

}
