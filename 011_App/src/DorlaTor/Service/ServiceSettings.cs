/*
 * Holds the service's persisted settings as one process-wide instance, loaded from a JSON file in
 * the config folder beside the executable when the type is first used. Setters mark IsChanged, and
 * the woven change notification for IsChanged calls OnIsChangedChanged. That method writes the
 * whole object back to disk only after loading has finished, and only when the entry assembly's
 * name ends in ".Service". Loading uses a contract resolver that exposes all instance properties
 * and fields; saving uses the default serializer and then replaces TrustedSsids with the user's
 * own list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Misc;
using PropertyChanged;

namespace DorlaTor.Service
{
    [AddINotifyPropertyChangedInterface]
    public class ServiceSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// True only when the entry assembly's name ends in ".Service". In any other process, or
        /// when there is no entry assembly, changes stay in memory and the file is never written.
        /// </summary>
        private static readonly bool CanWriteToFile = Assembly.GetEntryAssembly()?.GetName().Name.EndsWith(".Service") == true;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static readonly Logger SvcSettingsLogger = LogManager.GetLogger("settings");
        private readonly object _trustedSsidsEnabledLock = new object();
        private readonly object _enableSecurityNotificationsLock = new object();

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Used only by Load. It lets the deserializer call the private constructor and, through
        /// the resolver below, fill non-public members.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSerializerSettings = new JsonSerializerSettings
        {
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            ContractResolver = new SettingsReaderContractResolver(),
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };

        private readonly object syncRoot = new object();
        /// <summary>
        /// False while Load runs, so the IsChanged writes made by the constructor and by setters
        /// during deserialization do not trigger a save.
        /// </summary>
        private bool initialized;
        private string[] _addedRoutes;
        private string[] _trustedSsids;
        /// <summary>
        /// A non-empty array overrides the user's list in the TrustedSsids getter; null or empty
        /// means no override.
        /// </summary>
        private string[] _enforcedTrustedSsids;
        private static readonly string ConfigurationDirectoryPath = Path.Combine(DorlaTorProcess.ExeDir, "config");
        private static readonly string ConfigurationFilePath = Path.Combine(ConfigurationDirectoryPath, "serviceSettings.json");
        private bool _enableSecurityNotifications = true;

        /// <summary>
        /// Load leaves IsChanged true because setters ran, so it is cleared before initialized is
        /// set. If it stayed true, a later setter assigning true again would not raise the change
        /// callback, and no save would follow.
        /// </summary>
        static ServiceSettings()
        {
            Instance = Load();
            Instance.IsChanged = false;
            Instance.initialized = true;
        }

        /// <summary>
        /// Both fallback paths and the deserializer run this, so AddedRoutes and TrustedSsids are
        /// never null when the file lacks them.
        /// </summary>
        private ServiceSettings()
        {
            AddedRoutes = new string[0];
            TrustedSsids = new string[0];
        }

        /// <summary>
        /// Uses the default serializer settings, so only public properties without JsonIgnore are
        /// written, and the nullable ones are left out when null.
        /// </summary>
        private void Save()
        {
            lock (syncRoot)
            {
                // TrustedSsids is written from the user's own list, so an enforced list is never
                // stored under that name.
                var jObject = JObject.FromObject(this);
                jObject[nameof(TrustedSsids)] = new JArray(_trustedSsids ?? new string[] { });
                var json = jObject.ToString(Formatting.None);
                Directory.CreateDirectory(ConfigurationDirectoryPath);
                try
                {
                    FileHelper.WriteAllText(ConfigurationFilePath, json);
                    SvcSettingsLogger.Info
                        (json);
                    // Resetting the flag fires OnIsChangedChanged again, but the IsChanged check
                    // there stops a second save. The flag is also reset when the write throws.
                    IsChanged = false;
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Error writing settings");
                    // Cleared so that the next settings change triggers another save.
                    IsChanged = false;
                }
            }
        }

        private static ServiceSettings Load()
        {
            // A missing file yields defaults: empty route and SSID lists, notifications enabled,
            // and everything else unset.
            if (!File.Exists(ConfigurationFilePath)) return new ServiceSettings();

            try
            {
                var data = FileHelper.ReadAllText(ConfigurationFilePath);
                Logger.Info(data);
                var settings = JsonConvert.DeserializeObject<ServiceSettings>(data, JsonSerializerSettings)
                               ?? new ServiceSettings();
                return settings;
            }
            catch (Exception e)
            {
                Logger.Error(e, "Error reading settings");
            }
            // Reached only after a read or parse error. A corrupt file is logged and replaced in
            // memory by defaults, then overwritten on the next save.
            return new ServiceSettings();
        }

        public static ServiceSettings Instance { get; private set; }

        public bool AutoWifiSecurityEnabled { get; set; }

        public JToken DefaultRouteBackup { get; set; }

        public string[] AddedRoutes
        {
            get => _addedRoutes;
            set
            {
                // Equals compares array references. Assigning a new {"a"} over an existing {"a"}
                // still counts as a change and triggers a save, and null is stored as an empty
                // array.
                if (Equals(AddedRoutes, value)) return;
                _addedRoutes = value ?? new string[0];
                IsChanged = true;
            }
        }

        public bool EnableSecurityNotifications
        {
            get
            {
                lock (_enableSecurityNotificationsLock) return _enableSecurityNotifications;
            }
            set
            {
                // The early return reads the field outside the lock, while the write and the
                // change flag happen inside it. Because of that, Save runs while this lock is
                // held.
                if (_enableSecurityNotifications == value) return;
                lock (_enableSecurityNotificationsLock)
                {
                    _enableSecurityNotifications = value;
                    IsChanged = true;
                }
            }
        }

        public TrustedWiredNetworkSetting[] TrustedWiredNetworks { get; set; }

        public TrustedWebServer[] TrustedWebServers { get; set; }

        public bool TrustedWiredNetworksEnabled { get; set; }

        private bool _trustedSsidsEnabled;

        public bool TrustedSsidsEnabled
        {
            get
            {
                lock (_trustedSsidsEnabledLock) return _trustedSsidsEnabled;
            }
            set
            {
                if (_trustedSsidsEnabled == value) return;
                lock (_trustedSsidsEnabledLock)
                {
                    _trustedSsidsEnabled = value;
                    IsChanged = true;
                }
            }
        }


        public string[] TrustedSsids
        {
            get
            {
                // An enforced list with at least one entry wins. With enforced {"corp"} and user
                // {"home"}, the getter returns {"corp"}, and an empty enforced array falls back to
                // {"home"}.
                if (_enforcedTrustedSsids != null && _enforcedTrustedSsids.Length > 0)
                    return _enforcedTrustedSsids;
                return _trustedSsids;
            }
            set
            {
                // This compares against the getter. While an enforced list is active, assigning
                // that same enforced array is ignored, and any other array replaces the user's
                // list even though the getter keeps returning the enforced one.
                if (Equals(TrustedSsids, value)) return;
                _trustedSsids = value ?? new string[0];
                IsChanged = true;
            }
        }

        public string[] EnforcedTrustedSsids
        {
            get => _enforcedTrustedSsids;
            set
            {
                if (Equals(EnforcedTrustedSsids, value)) return;
                // Null is stored as is here rather than turned into an empty array, which clears
                // the override.
                _enforcedTrustedSsids = value;
                IsChanged = true;
            }
        }

        [JsonIgnore]
        public bool IsChanged { get; set; }

        /// <summary>
        /// Ignoring nulls leaves unset values out of the saved JSON, so a missing key loads back as
        /// null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsNetworkKillSwitchEnabled { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsLanBlockerEnabled { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public TimeSpan? RasReconnectDelay { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? DnsLeakFixEnabled { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? AlwaysOnEnabled { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? ExtensiveLogsCollection { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? MtuDetectionEnabled { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string SnowplowPreviousSessionId { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string SnowplowCurrentSessionId { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public DateTime? SwgPolicyReceivedAtUtc { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public DateTime? VersionInstalledAt { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string LastKnownAgentVersion { get; set; }

        /// <summary>
        /// The PropertyChanged weaver calls this after IsChanged changes value. Setting it to false
        /// from Save also lands here but does nothing.
        /// </summary>
        public void OnIsChangedChanged()
        {
            if (IsChanged && initialized && CanWriteToFile)
                Save();
        }

        private class SettingsReaderContractResolver : DefaultContractResolver
        {
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                // Builds contract entries for every public and non-public instance property and
                // field, then marks all of them readable and writable. This lets deserialization
                // set private setters and fields that appear in the JSON.
                var properties = type.GetProperties(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
                                     .Select(p => CreateProperty(p, memberSerialization))
                                     .Union(type.GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
                                                .Select(f => CreateProperty(f, memberSerialization))
                                     ).ToList();
                properties.ForEach(p =>
                                   {
                                       p.Writable = true;
                                       p.Readable = true;
                                   });
                return properties;
            }
        }
    }
}
