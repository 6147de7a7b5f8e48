/*
 * Resolves the silent SSO configuration on every call, preferring the global config's sso section
 * and falling back to the bootstrap config held by the store. Nothing is cached here, so each
 * accessor reflects the latest global push or store refresh. The bootstrap fallback yields nothing
 * until the store has been refreshed at least once.
 */
using App.Sso;
using App.Sso.Contracts;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.SwgAlwaysOn;
using System;

namespace App.SilentSso
{
    public class SilentSsoConfigProvider : IConnectionInfoProvider
    {
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly GlobalConfigManager _globalConfigManager;
        private readonly SsoConfigStore _bootstrapConfigStore;

        public SilentSsoConfigProvider(GlobalConfigManager globalConfigManager, SsoConfigStore bootstrapConfigStore)
        {
            _globalConfigManager = globalConfigManager ?? throw new ArgumentNullException(nameof(globalConfigManager));
            _bootstrapConfigStore = bootstrapConfigStore ?? throw new ArgumentNullException(nameof(bootstrapConfigStore));
        }

        public bool IsAvailable()
        {
            // An incomplete global section makes this false even when a bootstrap config is
            // stored, because the fallback is never reached.
            return ResolveConfig() != null;
        }

        public string GetConnectionLabel()
        {
            // Each accessor resolves again, so a label and a client id read in two separate calls
            // can come from different sources if the config changes between them.
            return ResolveConfig()?.SsoClientId;
        }

        public string GetAuth0ClientId()
        {
            return ResolveConfig()?.Auth0ClientId;
        }

        /// <summary>
        /// The global config wins whenever it carries an sso section; otherwise the
        /// stored bootstrap config is used.
        /// </summary>
        private SsoConfig ResolveConfig()
        {
            // A null GlobalConfig and a null Sso section both fall through to the bootstrap
            // config.
            var globalConfig = _globalConfigManager.GlobalConfig?.Sso;
            if (globalConfig != null)
            {
                if (globalConfig.IsComplete())
                {
                    _logger.Trace($"[SilentSSO] config resolved from GlobalConfig.");
                    return globalConfig;
                }

                // A global config section without a client id is stale or incomplete,
                // so the provider reports itself as not configured.
                _logger.Warn($"[SilentSSO] GlobalConfig sso section is missing a client id; not configured.");
                return null;
            }

            // Only returns the store's cached snapshot; no storage or file is read here.
            var bootstrapConfig = _bootstrapConfigStore.GetBootstrapConfig();
            if (bootstrapConfig != null)
            {
                _logger.Trace($"[SilentSSO] config resolved from the bootstrap config.");
                return bootstrapConfig;
            }

            _logger.Trace($"[SilentSSO] not configured.");
            return null;
        }
    }
}
