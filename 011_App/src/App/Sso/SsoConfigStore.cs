/*
 * Keeps a cached bootstrap SSO config built from three sources in a fixed order: the record in the
 * configuration manager's global key-value storage, a plain installer JSON file, and a legacy
 * protected file. RefreshBootstrapConfig runs them as a pipeline, each step taking the config so
 * far and returning it or a replacement, then publishes the result through a volatile field that
 * GetBootstrapConfig reads without locking. The installer file overrides any stored record and is
 * deleted once its content is stored or already matches. The legacy file only fills in when
 * nothing else produced a config and is never deleted here. Each read, parse or write failure is
 * logged and keeps the prior config.
 */
using System;
using System.IO;
using System.Text;
using ConfigManagerApi.Constants;
using Newtonsoft.Json;
using DorlaTor.Core;
using DorlaTor.Core.Configuration;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Sdp;
using ConfigurationManager = DorlaTor.Core.Configuration.ConfigurationManager;

namespace App.Sso
{
    public class SsoConfigStore
    {
        /// <summary>
        /// Key in the global domain holding the serialized config; both the installer import and
        /// the legacy migration write to it.
        /// </summary>
        private const string BootstrapConfigKey = "sso.bootstrapConfig";
        private const string InstallerConfigFileName = "sso-config.json";

        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly ConfigurationManager _configurationManager;
        private readonly string _installerConfigPath;
        private readonly string _legacyEncryptedConfigPath;
        /// <summary>
        /// Null until the first refresh; volatile so a refresh on one thread is seen by readers on
        /// others without a lock.
        /// </summary>
        private volatile SsoConfig _bootstrapConfig;

        public SsoConfigStore(ConfigurationManager configurationManager, string installerConfigPath = null, string legacyEncryptedConfigPath = null)
        {
            _configurationManager = configurationManager ?? throw new ArgumentNullException(nameof(configurationManager));
            // Defaults to sso-config.json in the directory of the service executable when no path
            // is passed.
            _installerConfigPath = installerConfigPath ?? Path.Combine(Path.GetDirectoryName(DorlaTorProcess.ServiceExePath), InstallerConfigFileName);
            _legacyEncryptedConfigPath = legacyEncryptedConfigPath ?? DorlaTorProcess.GetSsoConfigPath();
        }

        public SsoConfig GetBootstrapConfig()
        {
            return _bootstrapConfig;
        }

        public void RefreshBootstrapConfig()
        {
            // Order matters: the installer import can replace the stored record, and the legacy
            // migration only acts on a null config. Example: stored record A plus an installer
            // file B with other ids yields B, which is stored and published, and the legacy file
            // is ignored.
            var config = ReadStoredBootstrapConfig();
            config = TryImportInstallerSsoConfig(config);
            config = TryMigrateLegacySsoConfig(config);
            // Assigned once at the end, so readers see either the old config or the fully merged
            // one, never an intermediate step.
            _bootstrapConfig = config;
        }

        /// <summary>
        /// Reads the previously stored bootstrap config from the configuration
        /// manager, or returns null when none is stored.
        /// </summary>
        private SsoConfig ReadStoredBootstrapConfig()
        {
            string storedJson;
            try
            {
                // Any exception from the storage is treated the same as having no stored config.
                storedJson = _configurationManager.KeyValueStorage.getValue(CMKeyValueDomain.Global, BootstrapConfigKey);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"[SilentSSO] Failed to read the bootstrap config from the configuration manager.");
                return null;
            }

            // A missing key or an empty value means nothing is stored.
            if (string.IsNullOrEmpty(storedJson))
            {
                return null;
            }

            var parsed = ParseBootstrapConfigJson(storedJson, "bootstrap config");
            if (parsed == null)
            {
                return null;
            }

            // A record missing the client id is stale or incomplete, so treat it as
            // not configured rather than opening a sign-in against a config that can
            // never be completed.
            if (!parsed.IsComplete())
            {
                _logger.Warn($"[SilentSSO] Stored bootstrap config is missing a client id; treating as not configured.");
                return null;
            }

            return parsed;
        }

        private SsoConfig TryImportInstallerSsoConfig(SsoConfig config)
        {
            if (!File.Exists(_installerConfigPath))
            {
                _logger.Trace($"[SilentSSO] Installer sso-config.json not present; nothing to import.");
                return config;
            }

            string installerJson;
            try
            {
                // Read as UTF-16, whereas the legacy file is read with ReadAllText's default
                // encoding before being unprotected.
                installerJson = File.ReadAllText(_installerConfigPath, Encoding.Unicode);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"[SilentSSO] Failed to read installer sso-config.json.");
                return config;
            }

            var installerConfig = ParseBootstrapConfigJson(installerJson, "installer sso-config.json");
            if (installerConfig == null || !installerConfig.IsComplete())
            {
                _logger.Warn($"[SilentSSO] Installer sso-config.json lacks a client id; nothing to import.");
                return config;
            }

            // When both ids equal the stored record nothing is written, and the file is only
            // removed so later refreshes skip it. No other field of the config is compared.
            if (config != null && config.SsoClientId == installerConfig.SsoClientId && config.Auth0ClientId == installerConfig.Auth0ClientId)
            {
                DeleteInstallerConfig();
                return config;
            }

            // On a failed write the file is kept, so the import is retried on the next refresh
            // while the old config stays in effect.
            if (!StoreBootstrapConfig(installerConfig))
            {
                return config;
            }

            DeleteInstallerConfig();
            return installerConfig;
        }

        private SsoConfig TryMigrateLegacySsoConfig(SsoConfig config)
        {
            if (!File.Exists(_legacyEncryptedConfigPath))
            {
                return config;
            }

            // A config from storage or from the installer wins, so the legacy file is only read
            // when neither produced one.
            if (config != null)
            {
                _logger.Trace($"[SilentSSO] Bootstrap config already stored; legacy file left untouched.");
                return config;
            }

            string legacyJson;
            try
            {
                // The file holds protected text that Unprotect turns back into JSON; a failure
                // there is caught like a read failure.
                legacyJson = StringProtection.Unprotect(File.ReadAllText(_legacyEncryptedConfigPath));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"[SilentSSO] Failed to read legacy encrypted sso-config.json.");
                return config;
            }

            var legacyConfig = ParseBootstrapConfigJson(legacyJson, "legacy sso-config.json");
            if (legacyConfig == null || !legacyConfig.IsComplete())
            {
                _logger.Warn($"[SilentSSO] Legacy sso-config.json lacks a client id; nothing to migrate.");
                return config;
            }

            // Once stored, later refreshes find the record first and pass a non-null config, so
            // this migration is skipped from then on.
            if (!StoreBootstrapConfig(legacyConfig))
            {
                return config;
            }

            _logger.Info($"[SilentSSO] Legacy sso-config.json migrated to the configuration manager.");
            return legacyConfig;
        }

        /// <summary>
        /// Writes the bootstrap config into the configuration manager.
        /// </summary>
        private bool StoreBootstrapConfig(SsoConfig bootstrapConfig)
        {
            bool stored;
            try
            {
                var json = JsonConvert.SerializeObject(bootstrapConfig);
                // A false result from setValue is a rejected write and is reported separately from
                // an exception.
                stored = _configurationManager.KeyValueStorage.setValue(CMKeyValueDomain.Global, BootstrapConfigKey, json);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"[SilentSSO] Failed to store the bootstrap config in the configuration manager.");
                return false;
            }

            if (!stored)
            {
                _logger.Error($"[SilentSSO] Configuration manager rejected the bootstrap config write.");
                return false;
            }

            _logger.Info($"[SilentSSO] Bootstrap config stored in the configuration manager.");
            return true;
        }

        private void DeleteInstallerConfig()
        {
            try
            {
                // A failed delete is only logged; the next refresh finds the file again and, if
                // its ids still match, retries the delete.
                File.Delete(_installerConfigPath);
                _logger.Trace($"[SilentSSO] Installer sso-config.json deleted: " + _installerConfigPath);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"[SilentSSO] Failed to delete installer sso-config.json.");
            }
        }

        /// <summary>
        /// Deserializes a SsoConfig payload, returning null and logging on a
        /// malformed document.
        /// </summary>
        private static SsoConfig ParseBootstrapConfigJson(string json, string sourceDescription)
        {
            try
            {
                // The JSON literal null also yields null here, which callers handle the same as a
                // parse failure.
                return JsonConvert.DeserializeObject<SsoConfig>(json);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"[SilentSSO] Failed to deserialize " + sourceDescription + ".");
                return null;
            }
        }
    }
}
