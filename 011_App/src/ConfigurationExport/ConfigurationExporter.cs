/*
 * Gathers machine-wide state, per-user profile data and per-tenant device certificate files into
 * one DowngradeExport object, then writes it as JSON passed through StringProtection.Protect to
 * the given path. BuildExport reads the service context state first, and its installation and
 * device ids drive the profile pass. That pass opens one configuration manager and refreshes it
 * for each user profile SID. After both sections exist, the machine session owner may be filled in
 * by matching session values against the profiles. Only then are tenant ids collected from both
 * sections to choose which tenant certificate directories to read.
 */
using Newtonsoft.Json;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Configuration;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Updater;
using DorlaTor.Service;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ConfigurationExport
{
    /// <summary>
    /// Produces the installer-downgrade export file.
    /// </summary>
    internal static class ConfigurationExporter
    {
        /// <summary>
        /// Every log message from this class starts with this prefix.
        /// </summary>
        private const string ConfigurationExporterLogPrefix = "[ConfigurationExporter]";
        /// <summary>
        /// Stored in the FormatVersion field of each export.
        /// </summary>
        private const int ExportFormatVersion = 1;
        /// <summary>
        /// File names looked up inside each tenant directory by BuildCertificates. A tenant counts
        /// as having a certificate only if the private key file or the PFX file exists.
        /// </summary>
        private const string PrivateKeyFileName = "PrivateKey.txt";
        private const string ClientPfxFileName = "Client.pfx";
        private const string ClientCrtFileName = "Client.crt";
        private const string RootCrtFileName = "Root.crt";
        /// <summary>
        /// Stamped on every certificate entry, since BuildCertificates reads only the per-tenant
        /// directories.
        /// </summary>
        private const string CertificateScopeMachine = "machine";

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Has no catch, so any exception from building or writing reaches the caller and no
        /// summary is logged. This includes the one thrown when the configuration manager fails to
        /// load.
        /// </summary>
        public static void ExportToFile(string exportPath)
        {
            DowngradeExport downgradeExport = BuildExport();

            WriteExport(exportPath, downgradeExport);

            logger.Info($"{ConfigurationExporterLogPrefix} Export: wrote {downgradeExport.Profiles.Count} profile(s) and {downgradeExport.Certificates.Count} certificate(s) to {exportPath}");
        }

        /// <summary>
        /// The steps run in a fixed order. Profiles must exist before ResolveSessionUserSid can
        /// match sessions against them, and certificates come last because their tenant ids come
        /// from both the machine section and the profiles.
        /// </summary>
        internal static DowngradeExport BuildExport()
        {
            // The order of this list matters: BuildProfiles initializes the configuration manager
            // with its first SID.
            List<string> profileSids = UserProfileSids.UserProfileSidReader.GetUserProfileSids();

            ServiceContextState serviceContextState = StoragePaths.StoragePaths2.LoadServiceContextState();
            // A missing state is not fatal. The export still runs without a service context, and
            // because the installation id is then null, BuildProfiles also returns an empty list.
            if (serviceContextState == null)
            {
                logger.Warn($"{ConfigurationExporterLogPrefix} Export: service context state not found; machine session will not be exported");
            }

            MachineSection machineSection = BuildMachineSection(serviceContextState);
            List<ProfileEntry> profiles = BuildProfiles(serviceContextState?.InstallationId, serviceContextState?.DeviceId, profileSids);

            ResolveSessionUserSid(machineSection, profiles);
            List<CertificateEntry> certificates = BuildCertificates(CollectTenantIds(machineSection, profiles));

            // CreatedUtc uses the round-trip "o" format, which keeps the UTC marker.
            // SourceAgentVersion is null when there is no entry assembly or it has no version.
            return new DowngradeExport
            {
                FormatVersion = ExportFormatVersion,
                CreatedUtc = DateTime.UtcNow.ToString("o"),
                SourceAgentVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(),
                Machine = machineSection,
                Profiles = profiles,
                Certificates = certificates
            };
        }

        private static void WriteExport(string exportPath, DowngradeExport downgradeExport)
        {
            DowngradeConstants.EnsureWorkingDirectory(DorlaTorProcess.ProductName);

            // Formatting.None gives compact single-line JSON. Only the protected string, never the
            // raw JSON, is passed to the atomic write.
            string json = JsonConvert.SerializeObject(downgradeExport, Formatting.None);

            DowngradeFiles.DowngradeFileUtils.WriteAtomic(exportPath, StringProtection.Protect(json));
        }

        private static MachineSection BuildMachineSection(ServiceContextState serviceContextState)
        {
            // Tenant info and SSO config are read with the protected reader. A null result just
            // yields a null sub-entry below, with no error.
            Newtonsoft.Json.Linq.JObject tenantInfo = DowngradeFiles.DowngradeFileUtils.ReadProtectedJsonFile(StoragePaths.StoragePaths2.TenantInfoPath());
            Newtonsoft.Json.Linq.JObject ssoConfig = DowngradeFiles.DowngradeFileUtils.ReadProtectedJsonFile(StoragePaths.StoragePaths2.SsoConfigPath());

            // Each part is independent, so any subset can be null. The TenantInfoEntry tenant id
            // comes from the service context, not from the tenant info file, so it is null when no
            // state was found even if the file exists.
            MachineSection machineSection = new MachineSection
            {
                ServiceContext = (serviceContextState == null) ? null : new ServiceContextEntry
                {
                    DeviceId = serviceContextState.DeviceId,
                    TenantId = serviceContextState.TenantId,
                    OriginalTenantId = serviceContextState.OriginalTenantId,
                    InstallationId = serviceContextState.InstallationId,
                    SessionUserSid = serviceContextState.SessionUserSid,
                    SdpSession = DowngradeFiles.DowngradeFileUtils.UnprotectOrNull(serviceContextState.ProtectedSdpSession)
                },
                Environment = DowngradeFiles.DowngradeFileUtils.ReadJsonFile(StoragePaths.StoragePaths2.EnvironmentFilePath()),
                GlobalConfigMachineSnapshot = DowngradeFiles.DowngradeFileUtils.ReadJsonFile(StoragePaths.StoragePaths2.GlobalConfigSnapshotPath()),
                TenantInfo = (tenantInfo == null) ? null : new TenantInfoEntry
                {
                    TenantToken = tenantInfo.Value<string>("tenant-token"),
                    Email = tenantInfo.Value<string>("email"),
                    TenantId = serviceContextState?.TenantId
                },
                SsoConfig = (ssoConfig == null) ? null : new SsoConfigEntry
                {
                    SsoClientId = ssoConfig.Value<string>("client_id"),
                    Auth0ClientId = ssoConfig.Value<string>("auth0_client_id")
                }
            };

            // Only presence flags are logged, so none of the tokens, ids, email or session values
            // read above appear in the log.
            logger.Info($"{ConfigurationExporterLogPrefix} BuildMachineSection: serviceContext={machineSection.ServiceContext != null}, " +
                $"environment={machineSection.Environment != null}, " +
                $"globalConfigMachineSnapshot={machineSection.GlobalConfigMachineSnapshot != null}, " +
                $"tenantInfo={machineSection.TenantInfo != null}, ssoConfig={machineSection.SsoConfig != null}");

            return machineSection;
        }

        private static List<ProfileEntry> BuildProfiles(string installationId, string deviceId, List<string> profileSids)
        {
            List<ProfileEntry> profiles = new List<ProfileEntry>();

            // Without an installation id the manager cannot be initialized or refreshed, because
            // both calls take it. An empty result is returned here instead of an exception, unlike
            // a failed load.
            if (string.IsNullOrEmpty(installationId) || profileSids.Count == 0)
            {
                logger.Warn($"{ConfigurationExporterLogPrefix} BuildProfiles: installationId={!string.IsNullOrEmpty(installationId)}, sids={profileSids.Count}; no profiles will be exported");

                return profiles;
            }

            // One manager serves all SIDs and is disposed by the using block after the loop. It is
            // created with a null event reporter.
            using (DorlaTor.Core.Configuration.ConfigurationManager configurationManager = DorlaTor.Core.Configuration.ConfigurationManagerFactory.Create(new EventReporting.NullEventReporter()))
            {
                // A failed load of the Configuration Manager aborts the whole export.
                if (!configurationManager.Load())
                {
                    // Unlike a single skipped profile, this aborts BuildExport and ExportToFile,
                    // so no export file is written.
                    throw new InvalidOperationException("The Configuration Manager could not be loaded; no profile could be exported");
                }

                // Initialized once with the first SID. BuildProfile still calls Refresh for every
                // SID, including the first.
                configurationManager.Initialize(installationId, profileSids[0]);

                // Profiles whose refresh fails or that have no user id are dropped. The kept
                // entries follow the order of profileSids.
                foreach (string profileSid in profileSids)
                {
                    ProfileEntry profile = BuildProfile(configurationManager, installationId, deviceId, profileSid);
                    if (profile != null)
                    {
                        profiles.Add(profile);
                    }
                }
            }

            return profiles;
        }

        private static ProfileEntry BuildProfile(DorlaTor.Core.Configuration.ConfigurationManager configurationManager, string installationId, string deviceId, string sid)
        {
            // Refresh switches the manager to this SID. The Identity and KeyValueStorage reads
            // below reflect this user only because they come after it.
            if (!configurationManager.Refresh(installationId, sid))
            {
                logger.Warn($"{ConfigurationExporterLogPrefix} BuildProfile: refresh failed for SID {sid}, skipping");

                return null;
            }

            string userId = configurationManager.Identity.getUserId();
            string tenantId = configurationManager.Identity.getTenantId();

            // A profile whose refresh succeeded is still skipped when the user id is empty. An
            // empty tenant id, by contrast, is allowed through.
            if (string.IsNullOrEmpty(userId))
            {
                logger.Info($"{ConfigurationExporterLogPrefix} BuildProfile: no user id for SID {sid}, skipping");

                return null;
            }

            string protectedSdpSession = configurationManager.KeyValueStorage.getValue(ConfigManagerApi.Constants.CMKeyValueDomain.User, "protected_sdp_session");
            string quickLoginEnabled = configurationManager.KeyValueStorage.getValue(ConfigManagerApi.Constants.CMKeyValueDomain.User, "quick_login_enabled");

            // When the Configuration Manager user store holds neither value, fall back to the
            // per-user profile file.
            if (string.IsNullOrEmpty(protectedSdpSession) && string.IsNullOrEmpty(quickLoginEnabled))
            {
                Newtonsoft.Json.Linq.JObject userProfile = DowngradeFiles.DowngradeFileUtils.ReadProtectedJsonFile(StoragePaths.StoragePaths2.UserProfilePath(sid));
                if (userProfile != null)
                {
                    // Both values are replaced from the file together. If the file cannot be read,
                    // both stay empty and the entry is still built with no session and quick login
                    // off.
                    protectedSdpSession = userProfile.Value<string>("ProtectedSdpSession");
                    quickLoginEnabled = userProfile.Value<string>("QuickLoginEnabled");
                    logger.Info($"{ConfigurationExporterLogPrefix} BuildProfile: SID {sid} holds no session in the Configuration Manager; took it from the user profile instead as fallback");
                }
            }

            // QuickLoginEnabled is true only when the stored text parses as a boolean true, which
            // is case-insensitive: "True" or "true" gives true, while null, empty or "yes" gives
            // false. The same user and tenant ids appear in both sub-entries.
            return new ProfileEntry
            {
                Sid = sid,
                UserProfile = new UserProfileEntry
                {
                    SdpSession = DowngradeFiles.DowngradeFileUtils.UnprotectOrNull(protectedSdpSession),
                    UserId = userId,
                    TenantId = tenantId,
                    QuickLoginEnabled = bool.TryParse(quickLoginEnabled, out bool isQuickLoginEnabled) && isQuickLoginEnabled
                },
                UserConfig = new UserConfigEntry
                {
                    UserId = userId,
                    TenantId = tenantId,
                    DeviceId = deviceId
                }
            };
        }

        private static List<CertificateEntry> BuildCertificates(IEnumerable<string> tenantIds)
        {
            List<CertificateEntry> certificates = new List<CertificateEntry>();

            foreach (string tenantId in tenantIds)
            {
                string tenantDirectory = StoragePaths.StoragePaths2.TenantDirectoryPath(tenantId);
                string privateKeyPath = Path.Combine(tenantDirectory, PrivateKeyFileName);
                string clientPfxPath = Path.Combine(tenantDirectory, ClientPfxFileName);

                // A tenant is skipped only when both files are missing. With just one present, all
                // four reads below still run.
                if (!File.Exists(privateKeyPath) && !File.Exists(clientPfxPath))
                {
                    logger.Info($"{ConfigurationExporterLogPrefix} BuildCertificates: no certificate at {tenantDirectory} for tenant {tenantId}");

                    continue;
                }

                // Entries follow the enumeration order of the tenant id HashSet, which is not a
                // defined order.
                certificates.Add(new CertificateEntry
                {
                    TenantId = tenantId,
                    Scope = CertificateScopeMachine,
                    PrivateKeyPem = DowngradeFiles.DowngradeFileUtils.ReadProtectedTextFile(privateKeyPath),
                    ClientPfxBase64 = DowngradeFiles.DowngradeFileUtils.ReadProtectedBase64File(clientPfxPath),
                    ClientCrtBase64 = DowngradeFiles.DowngradeFileUtils.ReadBase64File(Path.Combine(tenantDirectory, ClientCrtFileName)),
                    RootCrtBase64 = DowngradeFiles.DowngradeFileUtils.ReadBase64File(Path.Combine(tenantDirectory, RootCrtFileName))
                });

                logger.Info($"{ConfigurationExporterLogPrefix} BuildCertificates: exported device certificate for tenant {tenantId}");
            }

            return certificates;
        }

        /// <summary>
        /// Tenants to export device certificates for - the machine section's tenant ids plus those
        /// referenced by the exported profiles - de-duplicated.
        /// </summary>
        private static HashSet<string> CollectTenantIds(MachineSection machineSection, List<ProfileEntry> profiles)
        {
            // The OrdinalIgnoreCase comparer means "abc" and "ABC" count once. The spelling added
            // first is the one kept.
            HashSet<string> tenantIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Machine ids come first, then profile ids; null or empty ids from a missing service
            // context are skipped. For example, a current tenant "t1", an original tenant "T1" and
            // a profile tenant "t2" give the set {t1, t2}.
            foreach (string tenantId in new[] { machineSection?.ServiceContext?.TenantId, machineSection?.ServiceContext?.OriginalTenantId }
                .Concat(profiles.Select(profile => profile.UserConfig?.TenantId)))
            {
                if (!string.IsNullOrEmpty(tenantId))
                {
                    tenantIds.Add(tenantId);
                }
            }

            return tenantIds;
        }

        private static void ResolveSessionUserSid(MachineSection machineSection, List<ProfileEntry> profiles)
        {
            // A matching owner is written into this ServiceContextEntry in place, so the change
            // shows up in the returned export.
            ServiceContextEntry serviceContext = machineSection?.ServiceContext;

            // Only needed when the machine session is exported without a known session owner.
            if (serviceContext == null || !string.IsNullOrEmpty(serviceContext.SessionUserSid) || string.IsNullOrEmpty(serviceContext.SdpSession))
            {
                return;
            }

            // Matching uses exact string equality of the unprotected session values. Profiles with
            // a null session never match, because the machine session is known to be non-empty
            // here.
            List<ProfileEntry> sessionOwners = profiles.Where(profile => profile.UserProfile?.SdpSession == serviceContext.SdpSession).ToList();

            // Zero matches or more than one leave the owner empty. For example, two profiles
            // holding the same session give a count of 2, so no SID is chosen.
            if (sessionOwners.Count != 1)
            {
                logger.Warn($"{ConfigurationExporterLogPrefix} ResolveSessionUserSid: {sessionOwners.Count} profiles match the machine session, leaving unresolved");

                return;
            }

            serviceContext.SessionUserSid = sessionOwners[0].Sid;

            logger.Info($"{ConfigurationExporterLogPrefix} ResolveSessionUserSid: resolved machine session owner to SID {sessionOwners[0].Sid}");
        }
    }
}
