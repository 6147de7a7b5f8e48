using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;

namespace DorlaTor.Core
{
    /// <summary>
    /// The static environment configuration: the backend environment the agent talks to (a domain
    /// such as "&lt;product&gt;.com") and the endpoint settings derived from it ("WebApi.Host",
    /// "WebApi.Auth", "SdpV2.Address", "Yarkon.Address", ...). It is kept in environment.json beside
    /// the executable, where the downgrade export reads it and the restore writes it: a JSON object
    /// in UTF-16 whose "Environment" names the environment; its other string values set the
    /// settings of those names over the derived ones (a server address such as "Sdp.Address").
    /// </summary>
    public static class ConfigurationManager
    {
        public enum ConfigurationState
        {
            // Nothing was ever read from disk: the settings are placeholders.
            NeverLoaded,
            // The environment was read from disk.
            Loaded,
            // A later read failed: the settings are the ones retained from before.
            NotLoaded,
        }

        /// <summary>
        /// The identity user id the configuration engine reports when no user is signed in.
        /// </summary>
        public const string NO_USER = "NO_USER";

        private const string EnvironmentKey = "Environment";
        private const string ChinaSuffix = ".cn";
        private const string GlobalSuffix = ".com";

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static readonly object Sync = new object();

        private static string _currentEnvironment;
        private static Dictionary<string, string> _overrides = new Dictionary<string, string>();
        private static ConfigurationState _state = ConfigurationState.NeverLoaded;

        static ConfigurationManager()
        {
            TryReloadEnvironmentFromDisk();
        }

        private static string EnvironmentFilePath => Path.Combine(DorlaTorProcess.ExeDir ?? AppContext.BaseDirectory, "environment.json");

        public static NameValueCollection AppSettings { get; private set; } = new NameValueCollection();

        public static IEnumerable<KeyValuePair<string, string>> AppSettingsEnumerable
        {
            get
            {
                var settings = AppSettings;
                return settings.AllKeys.Select(key => new KeyValuePair<string, string>(key, settings[key])).ToList();
            }
        }

        public static string CurrentEnvironment
        {
            get
            {
                lock (Sync)
                {
                    return _currentEnvironment;
                }
            }
        }

        /// <summary>
        /// Internal host names that the URL filter leaves out of inspection ("Firefly.InternalFqdns",
        /// comma separated).
        /// </summary>
        public static List<string> FireflyInternalFqdns => SplitList(SnapshotSetting("Firefly.InternalFqdns"));

        public static string SnapshotEnvironment()
        {
            return CurrentEnvironment;
        }

        public static string SnapshotSetting(string key)
        {
            lock (Sync)
            {
                return AppSettings[key];
            }
        }

        public static (ConfigurationState State, string Value) SnapshotConfigurationState(string key)
        {
            lock (Sync)
            {
                return (_state, AppSettings[key]);
            }
        }

        public static (string Environment, string Address) SnapshotSdpV2Endpoint()
        {
            lock (Sync)
            {
                return (_currentEnvironment, AppSettings["SdpV2.Address"]);
            }
        }

        /// <summary>
        /// Switches to another environment, derives its endpoints and persists it.
        /// </summary>
        public static void UpdateEnvironment(string environment)
        {
            lock (Sync)
            {
                _currentEnvironment = NormalizeEnvironment(environment);
                AppSettings = BuildSettings(_currentEnvironment, _overrides);
                try
                {
                    Save();
                    _state = ConfigurationState.Loaded;
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Failed to persist environment " + _currentEnvironment);
                }
            }

            Logger.Info("Environment set to " + environment);
        }

        /// <summary>
        /// Reads the persisted environment again. False, with the previous values kept, when the
        /// file is missing or unusable.
        /// </summary>
        public static bool TryReloadEnvironmentFromDisk()
        {
            lock (Sync)
            {
                try
                {
                    if (!File.Exists(EnvironmentFilePath))
                    {
                        if (_state == ConfigurationState.Loaded)
                            _state = ConfigurationState.NotLoaded;
                        return false;
                    }

                    var stored = JObject.Parse(File.ReadAllText(EnvironmentFilePath));
                    var environment = (string)stored[EnvironmentKey];
                    if (string.IsNullOrWhiteSpace(environment))
                    {
                        if (_state == ConfigurationState.Loaded)
                            _state = ConfigurationState.NotLoaded;
                        return false;
                    }

                    _currentEnvironment = NormalizeEnvironment(environment);
                    _overrides = stored.Properties()
                        .Where(p => p.Name != EnvironmentKey && p.Value.Type == JTokenType.String)
                        .ToDictionary(p => p.Name, p => (string)p.Value);
                    AppSettings = BuildSettings(_currentEnvironment, _overrides);
                    _state = ConfigurationState.Loaded;
                    return true;
                }
                catch (Exception e)
                {
                    Logger.Warn(e, "Failed to read environment from " + EnvironmentFilePath);
                    if (_state == ConfigurationState.Loaded)
                        _state = ConfigurationState.NotLoaded;
                    return false;
                }
            }
        }

        /// <summary>
        /// The environment domains whose servers the agent accepts: the product's own domains.
        /// </summary>
        public static IEnumerable<string> GetAllowedEnvironmentList()
        {
            string product = DorlaTorProcess.ProductName.ToLowerInvariant();
            return new List<string> { product + ".com", product + ".biz", product + ".in", product + ChinaSuffix };
        }

        public static bool IsEnvironmentValid(string environment)
        {
            string host = HostOf(environment);
            return !string.IsNullOrEmpty(host) && GetAllowedEnvironmentList().Any(domain => IsHostInDomain(host, domain));
        }

        /// <summary>
        /// Checks that a token issuer belongs to an allowed environment domain. On failure the
        /// reason is written to <paramref name="error"/>.
        /// </summary>
        public static bool IsValidDomain(string issuer, ref string error)
        {
            if (string.IsNullOrEmpty(issuer))
            {
                error = "Missing issuer";
                return false;
            }

            try
            {
                var uri = new Uri(issuer);
                if (!GetAllowedEnvironmentList().Any(domain => IsHostInDomain(uri.Host, domain)))
                {
                    error = "Authentication server '" + uri.Host + "' is not from a trusted domain";
                    return false;
                }

                return true;
            }
            catch (UriFormatException)
            {
                error = "Invalid issuer URL format";
                return false;
            }
        }

        /// <summary>
        /// True for an environment (a domain, host or URL) served from the China region.
        /// </summary>
        public static bool IsChinaEnvironment(string environment)
        {
            string host = HostOf(environment);
            return !string.IsNullOrEmpty(host) && host.EndsWith(ChinaSuffix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// For a China environment, gives the global environment it stands for.
        /// </summary>
        public static bool TryGetGlobalEnvironment(string environment, out string globalEnvironment)
        {
            globalEnvironment = null;
            if (!IsChinaEnvironment(environment))
                return false;

            string host = HostOf(environment);
            globalEnvironment = host.Substring(0, host.Length - ChinaSuffix.Length) + GlobalSuffix;
            return true;
        }

        /// <summary>
        /// For a global environment, gives its China counterpart.
        /// </summary>
        public static bool TryGetChinaEnvironment(string environment, ref string chinaEnvironment)
        {
            string host = HostOf(environment);
            if (string.IsNullOrEmpty(host) || !host.EndsWith(GlobalSuffix, StringComparison.OrdinalIgnoreCase))
                return false;

            chinaEnvironment = host.Substring(0, host.Length - GlobalSuffix.Length) + ChinaSuffix;
            return true;
        }

        /// <summary>
        /// The BI label of an environment host: "prod" (.com, .cn), "staging" (.biz), "integration"
        /// (.in); null for any other.
        /// </summary>
        public static string GetBiEnvironmentLabel(string host)
        {
            host = HostOf(host);
            if (string.IsNullOrEmpty(host))
                return null;
            if (host.EndsWith(".biz", StringComparison.OrdinalIgnoreCase))
                return "staging";
            if (host.EndsWith(".in", StringComparison.OrdinalIgnoreCase))
                return "integration";
            if (host.EndsWith(GlobalSuffix, StringComparison.OrdinalIgnoreCase) || host.EndsWith(ChinaSuffix, StringComparison.OrdinalIgnoreCase))
                return "prod";
            return null;
        }

        /// <summary>
        /// The data residency region of an environment host: "China" for a China environment, else
        /// the upper-cased region label that leads a regional host ("eu.&lt;domain&gt;" gives "EU"),
        /// else "Global" for the product's own domains; null for an unknown host.
        /// </summary>
        public static string GetDataResidencyLabel(string host)
        {
            host = HostOf(host);
            if (string.IsNullOrEmpty(host))
                return null;
            if (IsChinaEnvironment(host))
                return "China";

            string domain = GetAllowedEnvironmentList().FirstOrDefault(d => IsHostInDomain(host, d));
            if (domain == null)
                return null;
            if (host.Length == domain.Length)
                return "Global";

            string region = host.Substring(0, host.Length - domain.Length - 1).Split('.').Last();
            return region.ToUpperInvariant();
        }

        private static NameValueCollection BuildSettings(string environment, Dictionary<string, string> overrides)
        {
            var settings = new NameValueCollection();
            if (!string.IsNullOrEmpty(environment))
            {
                settings["WebApi.Host"] = "https://api." + environment;
                settings["WebApi.Auth"] = "https://auth." + environment;
                settings["Auth0.CustomDomain"] = "auth." + environment;
                settings["Auth0.CallbackHost"] = environment;
                settings["Sdp.Address"] = "sdp-agent." + environment;
                settings["SdpV2.Address"] = "sdpv2-agent-ws." + environment;
                settings["Yarkon.Address"] = "https://yarkon-events." + environment;
                settings["UpdatableObjects.Address"] = "https://updates." + environment;
                settings["AppIdb.Address"] = "https://appidb." + environment;
            }

            foreach (var pair in overrides)
            {
                settings[pair.Key] = pair.Value;
            }

            return settings;
        }

        private static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(EnvironmentFilePath));
            var stored = new JObject { [EnvironmentKey] = _currentEnvironment };
            foreach (var pair in _overrides)
            {
                stored[pair.Key] = pair.Value;
            }

            File.WriteAllText(EnvironmentFilePath, stored.ToString(), Encoding.Unicode);
        }

        private static string NormalizeEnvironment(string environment)
        {
            return string.IsNullOrWhiteSpace(environment) ? null : environment.Trim().Trim('\'');
        }

        // An environment may be given as a domain, a host name or a full URL.
        private static string HostOf(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;
            value = value.Trim();
            return Uri.TryCreate(value, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host) ? uri.Host : value.TrimEnd('/');
        }

        private static bool IsHostInDomain(string host, string domain)
        {
            if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(domain))
                return false;

            domain = domain.Trim('.');
            if (domain.Length == 0)
                return false;

            return host.Equals(domain, StringComparison.OrdinalIgnoreCase) ||
                   host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);
        }

        private static List<string> SplitList(string value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? new List<string>()
                : value.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        }
    }
}
