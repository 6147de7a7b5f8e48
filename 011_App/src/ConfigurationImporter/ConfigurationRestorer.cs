/*
 * Rebuilds an agent's stored account state from a protected downgrade export file.
 * RestoreFromExport checks the export's directory, unprotects and deserializes the file, then
 * restores in a fixed order: machine files, per-tenant certificate folders, per-user profile and
 * config files, and last the configuration manager's identity and session for each valid user SID.
 * All steps share one list: a failing section adds its name and the import goes on, and the list
 * is returned with any field names the importer does not know. A disallowed environment, or a
 * failure while loading or initializing the configuration manager, is not caught and reaches the
 * caller after the file sections are written.
 */
#nullable enable

using ConfigManagerApi.Constants;
using Errors;
using EventReporting;
using Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using DorlaTor.Core.Configuration;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Updater;
using DorlaTor.Service;
using StoragePaths;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;

namespace ConfigurationImporter
{
    /// <summary>
    /// Recreates the account state an agent held from a downgrade export: the machine files (service
    /// context, tenant info, SSO config, environment, GlobalConfig snapshot), device certificates,
    /// per-user profiles (SDP session, config) and the per-user sessions the Configuration Manager keeps.
    /// </summary>
    internal static class ConfigurationRestorer
    {
        private static readonly Logger LOG = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The check run on the export's directory before anything is read. The default is
        /// DowngradeConstants.VerifyProtected, and SetDirectoryVerifier can replace it. Because it
        /// is an Action, a verifier can stop the import only by throwing.
        /// </summary>
        private static Action<string> directoryVerifier = DowngradeConstants.VerifyProtected;

        internal static Action<string> GetDirectoryVerifier()
        {
            return directoryVerifier;
        }

        /// <summary>
        /// The field is static, so a replacement applies to every later import in the process, not
        /// just the next one.
        /// </summary>
        internal static void SetDirectoryVerifier(Action<string> verifier)
        {
            directoryVerifier = verifier;
        }

        /// <summary>
        /// Restores the account state carried by <paramref name="exportPath"/> and returns the name of
        /// every section that could not be restored. A bad section aborts only itself.
        /// </summary>
        /// <exception cref="ArgumentException"><paramref name="exportPath"/> has no parent directory.</exception>
        /// <exception cref="RecoveryException">The export deserializes to null, or its format version is unsupported.</exception>
        public static IReadOnlyList<string> RestoreFromExport(string exportPath)
        {
            // For an export at C:\data\export.json this yields C:\data. For a path at a drive
            // root, GetDirectoryName returns null, so the ArgumentException below is thrown.
            var worker = Path.GetDirectoryName(Path.GetFullPath(exportPath));
            if (string.IsNullOrEmpty(worker))
            {
                throw new ArgumentException($"Export path has no parent directory: '{exportPath}'", nameof(exportPath));
            }

            // Runs before the file is opened, so a rejected directory stops the import with
            // nothing read or written.
            GetDirectoryVerifier()(worker);

            // The whole file is one protected string. If Unprotect or the read fails, the
            // exception leaves this method before any section is restored.
            var json = StringProtection.Unprotect(File.ReadAllText(exportPath));
            var document = JsonConvert.DeserializeObject<DowngradeExport>(json)
                ?? throw new RecoveryException("Export deserialized to null");

            // A version of 2 is refused here. A version of 1 or lower passes on to the restore
            // steps.
            if (document.FormatVersion > 1)
            {
                // An export newer than this importer is refused rather than degraded
                throw new RecoveryException(
                    $"Export format version {document.FormatVersion} is newer than supported 1");
            }

            LOG.Info($"[ConfigurationImporter] Restore: restoring export (format {document.FormatVersion}, " +
                     $"source {document.SourceAgentVersion})");

            // Collects the names of sections that could not be restored, in restore order:
            // machine, certificates, profiles, configuration manager, then unknown fields.
            var unrestorable = new List<string>();
            RestoreMachine(document.Machine, unrestorable);
            RestoreCertificates(document.Certificates, unrestorable);
            RestoreProfiles(document.Profiles, unrestorable);
            // Not run through TryRestore. Its own setup failures propagate out of this method,
            // while failures of single profiles are still caught and recorded.
            RestoreConfigManager(document, unrestorable);

            // Fields added after this importer was written; an older binary leaves them for a newer one
            unrestorable.AddRange(UnknownFieldCollector.CollectUnknownFieldNames(document));
            if (unrestorable.Count > 0)
            {
                LOG.Warn($"[ConfigurationImporter] Restore: {unrestorable.Count} field(s) could not be restored: {string.Join(", ", unrestorable)}");
            }

            // An empty list means every present section was restored and no unknown fields were
            // found.
            return unrestorable;
        }

        #region Machine hive

        /// <summary>
        /// A missing machine section is simply skipped and is not recorded as unrestorable.
        /// </summary>
        private static void RestoreMachine(MachineSection? machine, List<string> unrestorable)
        {
            if (machine == null)
            {
                return;
            }

            // Each file gets its own TryRestore. For example, a failed tenant info write adds only
            // "machine.tenantInfo", and the SSO config, environment and snapshot writes still run.
            TryRestore(unrestorable, "machine.serviceContext", () => RestoreServiceContext(machine.ServiceContext));
            TryRestore(unrestorable, "machine.tenantInfo", () => RestoreTenantInfo(machine.TenantInfo));
            TryRestore(unrestorable, "machine.ssoConfig", () => RestoreSsoConfig(machine.SsoConfig));
            TryRestore(unrestorable, "machine.environment", () => RestoreEnvironment(machine.Environment));
            TryRestore(unrestorable, "machine.globalConfigMachineSnapshot", () => RestoreGlobalConfigSnapshot(machine.GlobalConfigMachineSnapshot));
        }

        /// <summary>
        /// Copies the identifiers into a ServiceContextState and saves it through
        /// StoragePaths2.ServiceContextStorage(). An absent or empty session ends up as a null
        /// ProtectedSdpSession because of ProtectValue.
        /// </summary>
        private static void RestoreServiceContext(ServiceContextEntry? context)
        {
            if (context == null)
            {
                return;
            }

            // The session is protected again before the state is saved
            StoragePaths2.ServiceContextStorage().Save(new ServiceContextState
            {
                DeviceId = context.DeviceId,
                TenantId = context.TenantId,
                OriginalTenantId = context.OriginalTenantId,
                InstallationId = context.InstallationId,
                SessionUserSid = context.SessionUserSid,
                ProtectedSdpSession = ProtectValue(context.SdpSession)
            });

            LOG.Info("[ConfigurationImporter] Restored machine service context (session re-protected)");
        }

        private static void RestoreTenantInfo(TenantInfoEntry? info)
        {
            // Nothing is written without a tenant token. A missing email is still written, as a
            // JSON null under "email".
            if (info == null || string.IsNullOrEmpty(info.TenantToken))
            {
                return;
            }

            var json = new JObject
            {
                ["tenant-token"] = info.TenantToken,
                ["email"] = info.Email
            };

            // WriteFile writes through StringProtection.WriteAllText, so the tenant info file is
            // stored protected, not as plain JSON.
            WriteFile(StoragePaths2.TenantInfoPath(), json.ToString());
            LOG.Info("[ConfigurationImporter] Restored tenant info");
        }

        private static void RestoreSsoConfig(SsoConfigEntry? ssoConfig)
        {
            // Both client ids must be present. If either is missing, the existing SSO config file
            // is left untouched and nothing is recorded.
            if (ssoConfig == null || string.IsNullOrEmpty(ssoConfig.SsoClientId) || string.IsNullOrEmpty(ssoConfig.Auth0ClientId))
            {
                return;
            }

            var json = new JObject
            {
                ["client_id"] = ssoConfig.SsoClientId,
                ["auth0_client_id"] = ssoConfig.Auth0ClientId
            };

            WriteFile(StoragePaths2.SsoConfigPath(), json.ToString());
            LOG.Info("[ConfigurationImporter] Restored sso config");
        }

        private static void RestoreEnvironment(JObject? environment)
        {
            if (environment == null)
            {
                return;
            }

            // The environment file is written as UTF-16LE
            var path = StoragePaths2.EnvironmentFilePath();
            // Creates any missing parent folders; Create does nothing when the folder already
            // exists.
            new FileInfo(path).Directory!.Create();
            // File.WriteAllText with Encoding.Unicode also writes a byte order mark at the start
            // of the file.
            File.WriteAllText(path, environment.ToString(), Encoding.Unicode);
            LOG.Info("[ConfigurationImporter] Restored environment configuration");
        }

        private static void RestoreGlobalConfigSnapshot(JObject? snapshot)
        {
            if (snapshot == null)
            {
                return;
            }

            // Machine snapshot of the Configuration Manager's GlobalConfig record, written compact
            var path = StoragePaths2.GlobalConfigSnapshotPath();
            new FileInfo(path).Directory!.Create();
            // Unlike the environment file, this one is written as plain text with the default
            // encoding and is not protected.
            File.WriteAllText(path, snapshot.ToString(Formatting.None));
            LOG.Info("[ConfigurationImporter] Restored machine snapshot of GlobalConfig");
        }

        #endregion

        #region Certificates

        private static void RestoreCertificates(List<CertificateEntry>? certificates, List<string> unrestorable)
        {
            if (certificates == null)
            {
                return;
            }

            // The index loop lets the prefix name the entry's position, for example
            // certificates[2], so the list can point at the exact entry.
            for (var index = 0; index < certificates.Count; index++)
            {
                var certificate = certificates[index];
                var prefix = $"certificates[{index}]";
                // A null entry cannot be restored at all, so its bare prefix is recorded.
                if (certificate == null)
                {
                    unrestorable.Add(prefix);
                    continue;
                }

                // Entries without a tenant id are skipped silently: no folder can be named for
                // them, and nothing is added to the list.
                if (string.IsNullOrEmpty(certificate.TenantId))
                {
                    continue;
                }

                // The prefix alone is recorded only when RestoreCertificate throws. Decode and
                // store failures are recorded inside it under longer names, so one certificate can
                // add several entries.
                TryRestore(unrestorable, prefix, () => RestoreCertificate(certificate, prefix, unrestorable));
            }
        }

        /// <summary>
        /// Writes the per-tenant certificate folder (private key, client PFX, client and root
        /// certificates) and imports the root certificate into the LocalMachine Root store.
        /// </summary>
        private static void RestoreCertificate(CertificateEntry certificate, string prefix, List<string> unrestorable)
        {
            // Every file for this tenant goes into this folder. An existing file with the same
            // name is overwritten by the writes below.
            var tenantFolder = StoragePaths2.TenantDirectoryPath(certificate.TenantId);
            Directory.CreateDirectory(tenantFolder);

            if (certificate.PrivateKeyPem != null)
            {
                StringProtection.WriteAllText(Path.Combine(tenantFolder, "PrivateKey.txt"), certificate.PrivateKeyPem);
            }

            // A bad value is recorded, for example as "certificates[0].clientPfx", and returns
            // null, so the remaining files are still written.
            var pfx = ReadBase64(certificate.ClientPfxBase64, $"{prefix}.clientPfx", unrestorable);
            if (pfx != null)
            {
                StringProtection.WriteAllBytes(Path.Combine(tenantFolder, "Client.pfx"), pfx);
            }

            var clientCrt = ReadBase64(certificate.ClientCrtBase64, $"{prefix}.clientCrt", unrestorable);
            if (clientCrt != null)
            {
                // The client certificate is written as raw bytes. Only the private key and the PFX
                // go through StringProtection.
                File.WriteAllBytes(Path.Combine(tenantFolder, "Client.crt"), clientCrt);
            }

            var rootCrt = ReadBase64(certificate.RootCrtBase64, $"{prefix}.rootCrt", unrestorable);
            if (rootCrt != null)
            {
                var rootCrtPath = Path.Combine(tenantFolder, "Root.crt");
                // Root.crt is written before the store import, so the file stays on disk even when
                // the import fails.
                File.WriteAllBytes(rootCrtPath, rootCrt);

                // A store failure is recorded under its own name, separate from the file, because
                // the file was already written.
                if (!TryImportRootCert(rootCrtPath))
                {
                    unrestorable.Add($"{prefix}.rootCrtStore");
                }
            }

            // Logged whenever the method finishes, even if some parts were recorded as
            // unrestorable above.
            LOG.Info($"[ConfigurationImporter] Restored device certificate for tenant {certificate.TenantId}");
        }

        #endregion

        #region Profiles and sessions

        private static void RestoreProfiles(List<ProfileEntry>? profiles, List<string> unrestorable)
        {
            if (profiles == null)
            {
                return;
            }

            for (var index = 0; index < profiles.Count; index++)
            {
                var profile = profiles[index];
                var prefix = $"profiles[{index}]";
                // A profile with Sid "abc" makes SecurityIdentifier throw, so "profiles[1]" (for
                // example) is recorded and none of that profile's files are written.
                if (profile == null || !IsValidSid(profile.Sid))
                {
                    // The SID is what makes an account migratable at all; without one there is nothing to restore against
                    LOG.Warn("[ConfigurationImporter] RestoreProfiles: skipping profile with a missing or invalid SID");
                    unrestorable.Add(prefix);
                    continue;
                }

                // The profile file is also written when only UserConfig exists. Its ids then come
                // from UserConfig, and its session field is null.
                if (profile.UserProfile?.SdpSession != null || profile.UserConfig != null)
                {
                    TryRestore(unrestorable, $"{prefix}.userProfile", () => RestoreUserProfileFile(profile));
                }

                // RestoreUserConfigFile relies on this null check, because it dereferences
                // UserConfig without checking it again.
                if (profile.UserConfig != null)
                {
                    TryRestore(unrestorable, $"{prefix}.userConfig", () => RestoreUserConfigFile(profile));
                }
            }
        }

        private static void RestoreConfigManager(DowngradeExport document, List<string> unrestorable)
        {
            var installationId = document.Machine?.ServiceContext?.InstallationId;
            var profiles = document.Profiles;
            // Returns without adding anything to the list, even though profiles may exist.
            if (string.IsNullOrEmpty(installationId) || profiles == null || profiles.Count == 0)
            {
                // No installation id or no profile: no identity to restore; the file-based sections
                // above are already written
                LOG.Warn($"[ConfigurationImporter] RestoreConfigManager: " +
                         $"installationId={!string.IsNullOrEmpty(installationId)}, profiles={profiles?.Count ?? 0}; " +
                         "nothing written to the Configuration Manager");
                return;
            }

            // Resolved before the configuration manager is created. A disallowed environment
            // therefore throws before anything is opened or written to it.
            var environment = ResolveEnvironment(document);

            // Disposed when the method exits, including when Load, Initialize or a later step
            // throws.
            using var configurationManager = ConfigurationManagerFactory.Create(new NullEventReporter());

            // For profiles [null, {Sid "abc"}, {Sid "S-1-5-18"}], the third profile is chosen,
            // because Find returns the first entry that passes the same check used below.
            var firstValidProfile = profiles.Find(p => p != null && IsValidSid(p.Sid));
            if (firstValidProfile == null)
            {
                LOG.Warn("[ConfigurationImporter] RestoreConfigManager: no profile has a valid SID; " +
                         "nothing written to the Configuration Manager");
                return;
            }

            // Load runs before Initialize and before the per-profile Refresh calls. Neither is
            // wrapped in TryRestore, so an exception from either reaches the caller.
            configurationManager.Load();
            // Initialize uses the SID of the first profile that passes the validity check applied
            // to the profiles below.
            configurationManager.Initialize(installationId, firstValidProfile.Sid);

            // The filter is the same as in RestoreProfiles, so the index in each recorded name
            // matches that profile's position in the export.
            for (var index = 0; index < profiles.Count; index++)
            {
                var profile = profiles[index];
                if (profile == null || !IsValidSid(profile.Sid))
                {
                    continue;
                }

                TryRestore(unrestorable, $"profiles[{index}].configManager", () => RestoreConfigManagerProfile(configurationManager, installationId, environment, profile));
            }
        }

        /// <summary>
        /// For example, an export with Environment set to "" and no override variable takes the
        /// built-in default, which must still pass IsEnvironmentValid.
        /// </summary>
        private static string ResolveEnvironment(DowngradeExport document)
        {
            // The order of precedence is the export's "Environment" value, then the
            // Zenrora_Environment variable, then zenrora.com. An empty string counts as missing at
            // every step.
            var environment = document.Machine?.Environment?["Environment"]?.Value<string>();
            if (string.IsNullOrEmpty(environment))
            {
                // Without an environment in the export, the machine override is used when present
                environment = Environment.GetEnvironmentVariable("Zenrora_Environment");
                LOG.Warn($"[ConfigurationImporter] ResolveEnvironment: the export carries no environment; " +
                         $"Zenrora_Environment override present: {!string.IsNullOrEmpty(environment)}");
            }

            if (string.IsNullOrEmpty(environment))
            {
                environment = "zenrora.com";
                LOG.Warn($"[ConfigurationImporter] ResolveEnvironment: falling back to {environment}");
            }

            // An environment outside the allowed set is rejected rather than stored
            if (!DorlaTor.Core.ConfigurationManager.IsEnvironmentValid(environment))
            {
                // This throw is not caught in RestoreConfigManager, so it ends RestoreFromExport
                // after the machine, certificate and profile files are already written.
                throw new InvalidOperationException($"Environment '{environment}' is not allowed; no identity was restored");
            }

            return environment;
        }

        private static void RestoreConfigManagerProfile(DorlaTor.Core.Configuration.ConfigurationManager configurationManager, string installationId, string environment, ProfileEntry profile)
        {
            // Refresh rebinds the open manager to the target SID before its identity and session are written
            if (!configurationManager.Refresh(installationId, profile.Sid))
            {
                // Thrown inside TryRestore, so a failed refresh skips only this profile and
                // records "profiles[i].configManager".
                throw new InvalidOperationException($"The Configuration Manager could not be refreshed to SID {profile.Sid}");
            }

            configurationManager.Identity.setEnvironment(environment);
            // Values from UserProfile win over those from UserConfig. When neither is present,
            // null is passed to the setter.
            configurationManager.Identity.setTenantId(profile.UserProfile?.TenantId ?? profile.UserConfig?.TenantId);
            configurationManager.Identity.setUserId(profile.UserProfile?.UserId ?? profile.UserConfig?.UserId);

            // When the session is missing or empty, ProtectValue yields null, and that null is
            // what gets stored under this key.
            configurationManager.KeyValueStorage.setValue(CMKeyValueDomain.User, "protected_sdp_session", ProtectValue(profile.UserProfile?.SdpSession));
            // bool.ToString stores the flag as "True" or "False"; it defaults to "False" when no
            // user profile exists.
            configurationManager.KeyValueStorage.setValue(CMKeyValueDomain.User, "quick_login_enabled", (profile.UserProfile?.QuickLoginEnabled ?? false).ToString());

            LOG.Info($"[ConfigurationImporter] Restored the Configuration Manager identity and session for SID {profile.Sid}");
        }

        /// <summary>
        /// Writes the per-user profile file (user id, tenant id, protected SDP session, encryption
        /// version and quick-login flag) as protected JSON.
        /// </summary>
        private static void RestoreUserProfileFile(ProfileEntry profile)
        {
            // Ids follow the same UserProfile-then-UserConfig order as the configuration manager.
            // As a result, the file and the manager hold the same values for a profile.
            var json = new JObject
            {
                ["UserID"] = profile.UserProfile?.UserId ?? profile.UserConfig?.UserId,
                ["TenantId"] = profile.UserProfile?.TenantId ?? profile.UserConfig?.TenantId,
                ["ProtectedSdpSession"] = ProtectValue(profile.UserProfile?.SdpSession),
                ["EncryptionAlgVersion"] = 1,
                ["QuickLoginEnabled"] = profile.UserProfile?.QuickLoginEnabled ?? false
            };

            WriteProtectedFile(StoragePaths2.UserProfilePath(profile.Sid), json.ToString());
            LOG.Info($"[ConfigurationImporter] Restored user profile session for SID {profile.Sid}");
        }

        /// <summary>
        /// Writes the per-user config file as protected JSON.
        /// </summary>
        private static void RestoreUserConfigFile(ProfileEntry profile)
        {
            // The ! is backed by RestoreProfiles, which calls this method only when UserConfig is
            // not null.
            var userConfig = profile.UserConfig!;
            var json = new JObject
            {
                ["versionId"] = 1,
                ["userId"] = userConfig.UserId,
                ["tenantId"] = userConfig.TenantId,
                ["deviceId"] = userConfig.DeviceId
            };

            // Written through WriteProtectedFile, which protects the whole JSON string and then
            // writes it with File.WriteAllText.
            WriteProtectedFile(StoragePaths2.UserConfigPath(profile.Sid), json.ToString());
            LOG.Info($"[ConfigurationImporter] Restored user config for SID {profile.Sid}");
        }

        #endregion

        private static bool TryImportRootCert(string rootCrtPath)
        {
            try
            {
                // Any failure, whether loading the file, opening the store or adding the
                // certificate, is caught below and reported only as false.
                using var rootCert = new X509Certificate2(rootCrtPath);
                using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                // Writing to the LocalMachine Root store needs administrative rights; without them
                // this throws and the import is recorded as failed.
                store.Open(OpenFlags.ReadWrite);
                store.Add(rootCert);

                LOG.Info("[ConfigurationImporter] Re-imported Root.crt into the LocalMachine Root store");
                return true;
            }
            catch (Exception e)
            {
                LOG.Warn(e, "[ConfigurationImporter] Failed to re-import Root.crt into the Root store");
                return false;
            }
        }

        /// <summary>
        /// Runs one independently restorable section. A failure is logged with the section name and the
        /// section is recorded in the returned list; it never aborts the rest of the import.
        /// </summary>
        private static void TryRestore(List<string> unrestorable, string section, Action restore)
        {
            // Catches every exception type, so the section name is recorded whatever went wrong
            // inside restore.
            try
            {
                restore();
            }
            catch (Exception e)
            {
                LOG.Warn(e, $"[ConfigurationImporter] Failed to restore '{section}'; continuing with the remaining fields");
                unrestorable.Add(section);
            }
        }

        private static byte[]? ReadBase64(string? base64, string field, List<string> unrestorable)
        {
            // Null means the field was absent and is not recorded. An empty string decodes to an
            // empty array, so an empty file is written.
            if (base64 == null)
            {
                return null;
            }

            try
            {
                return Convert.FromBase64String(base64);
            }
            catch (FormatException e)
            {
                LOG.Warn(e, $"[ConfigurationImporter] Failed to decode base64 field '{field}'; leaving it unrestored");
                unrestorable.Add(field);
                return null;
            }
        }

        /// <summary>
        /// Creates the parent folder, then writes through StringProtection.WriteAllText. The
        /// content is stored protected, even though the name gives no hint of it.
        /// </summary>
        private static void WriteFile(string path, string content)
        {
            new FileInfo(path).Directory!.Create();
            StringProtection.WriteAllText(path, content);
        }

        /// <summary>
        /// Differs from WriteFile: this protects the text with StringProtection.Protect and writes
        /// the result as plain text. A reader must therefore match whichever helper wrote the file.
        /// </summary>
        private static void WriteProtectedFile(string path, string plaintext)
        {
            new FileInfo(path).Directory!.Create();
            File.WriteAllText(path, StringProtection.Protect(plaintext));
        }

        /// <summary>
        /// Protects a session value the way the agents store it; null or empty values stay null.
        /// </summary>
        private static string ProtectValue(string? plaintext)
        {
            // The null! lets callers store a real null: a JSON null in the profile file, a null
            // state field, or a null key-value entry.
            return string.IsNullOrEmpty(plaintext) ? null! : StringProtection.Protect(plaintext);
        }

        private static bool IsValidSid(string? sid)
        {
            if (string.IsNullOrEmpty(sid))
            {
                return false;
            }

            try
            {
                // Only ArgumentException from the constructor is treated as invalid. The instance
                // itself is discarded; only the parse result matters.
                _ = new SecurityIdentifier(sid);
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
