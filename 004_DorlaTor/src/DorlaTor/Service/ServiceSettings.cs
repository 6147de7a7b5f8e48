/*
 * Keeps one process-wide settings object that the static constructor loads from
 * config/serviceSettings.json under the application base directory, or builds with defaults when
 * that file is missing. A setter that actually changes its value sets IsChanged, which calls
 * OnIsChangedChanged. Once initialization has finished, and only when the assembly containing this
 * class has a name ending in ".Service", this writes the whole object back to the file and clears
 * the flag. Other assemblies read the same file but never write it. The trusted-SSID properties
 * combine a user list with an enforced list that overrides it when read.
 */
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace DorlaTor.Service
{
    public class ServiceSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// GetExecutingAssembly returns the assembly holding this class, so the answer depends on
        /// which assembly this code is built into, not on the process that calls it.
        /// </summary>
        private static readonly bool CanWriteToFile = Assembly.GetExecutingAssembly().GetName().Name.EndsWith(".Service");
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Used only by Load: the resolver lets private setters and fields be filled, and the
        /// private constructor is allowed so deserialization can create the instance. Save builds
        /// its JSON without these settings.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSerializerSettings = new JsonSerializerSettings{ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor, ReferenceLoopHandling = ReferenceLoopHandling.Ignore, ContractResolver = new SettingsContractResolver()};
        public static ServiceSettings Instance { get; private set; }

        private readonly object syncRoot = new object();
        /// <summary>
        /// Stays false while the static constructor loads or builds Instance, so the IsChanged
        /// raised by the private constructor and by deserialization does not trigger a save.
        /// </summary>
        private bool initialized;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool AutoWifiSecEnabled
        {
            get { return _autoWifiSecEnabled; }
            set
            {
                if (Equals(_autoWifiSecEnabled, value))
                {
                    return;
                }
                _autoWifiSecEnabled = value;
                IsChanged = true;
                OnPropertyChanged(nameof(AutoWifiSecEnabled));
            }
        }

        public JToken DefaultRouteBackup
        {
            get { return _defaultRouteBackup; }
            set
            {
                // JToken is compared by reference, so assigning a different token with equal
                // content still counts as a change and is saved.
                if (_defaultRouteBackup == value)
                {
                    return;
                }
                _defaultRouteBackup = value;
                IsChanged = true;
                OnPropertyChanged(nameof(DefaultRouteBackup));
            }
        }

        public string[] AddedRoutes
        {
            get { return _addedRoutes; }
            set
            {
                // The null check runs before null is replaced, so assigning null over an empty
                // array stores a new empty array and is still saved as a change.
                if (_addedRoutes == value)
                {
                    return;
                }
                _addedRoutes = value ?? new string[] {};
                IsChanged = true;
                OnPropertyChanged(nameof(AddedRoutes));
            }
        }

        public bool TrustedSsidsEnabled
        {
            // True whenever an enforced list exists, whatever the user's own flag says.
            get { return _enforcedTrustedSsids != null || _trustedSsidsEnabled; }
            set
            {
                if (Equals(_trustedSsidsEnabled, value))
                {
                    return;
                }
                _trustedSsidsEnabled = value;
                IsChanged = true;
                OnPropertyChanged(nameof(TrustedSsidsEnabled));
            }
        }
        
        public string[] TrustedSsids
        {
            // An enforced list, when set, hides the user's list from readers, while the setter
            // still changes only the user's list.
            get { return _enforcedTrustedSsids ?? _trustedSsids; }
            set
            {
                if (_trustedSsids == value)
                {
                    return;
                }
                _trustedSsids = value ?? new string[] { };
                IsChanged = true;
                OnPropertyChanged(nameof(TrustedSsids));
            }
        }

        public string[] EnforcedTrustedSsids
        {
            get { return _enforcedTrustedSsids; }
            set
            {
                if (Equals(_enforcedTrustedSsids, value))
                {
                    return;
                }
                // Dependents are notified too, because TrustedSsidsEnabled and TrustedSsids are
                // computed from this field.
                _enforcedTrustedSsids = value;
                IsChanged = true;
                OnPropertyChanged(nameof(TrustedSsidsEnabled));
                OnPropertyChanged(nameof(TrustedSsids));
                OnPropertyChanged(nameof(EnforcedTrustedSsids));
            }
        }

        /// <summary>
        /// Kept out of the JSON, since it describes unsaved state rather than a setting.
        /// </summary>
        [JsonIgnore]
        public bool IsChanged
        {
            get { return _isChanged; }
            set
            {
                if (Equals(_isChanged, value))
                {
                    return;
                }
                _isChanged = value;
                try
                {
                    // A save here sets IsChanged back to false through a nested call, so listeners
                    // get two IsChanged notifications and the property ends as false.
                    OnIsChangedChanged();
                }
                catch
                {
                    // If saving throws, the flag returns to false and the exception reaches
                    // whoever set the setting; the new setting value is already stored in its
                    // field.
                    _isChanged = false;
                    throw;
                }
                OnPropertyChanged(nameof(IsChanged));
            }
        }

        /// <summary>
        /// Null values are left out of the file, so an absent key loads back as null; the same
        /// holds for the three nullable settings below.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsNetworkKillSwitchEnabled
        {
            get { return _isNetworkKillSwitchEnabled; }
            set
            {
                if (Equals(_isNetworkKillSwitchEnabled, value))
                {
                    return;
                }
                _isNetworkKillSwitchEnabled = value;
                IsChanged = true;
                OnPropertyChanged(nameof(IsNetworkKillSwitchEnabled));
            }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public TimeSpan? RasReconnectDelay
        {
            get { return _rasReconnectDelay; }
            set
            {
                if (Equals(_rasReconnectDelay, value))
                {
                    return;
                }
                _rasReconnectDelay = value;
                IsChanged = true;
                OnPropertyChanged(nameof(RasReconnectDelay));
            }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsLocalPrinterConnectionAllowed
        {
            get { return _isLocalPrinterConnectionAllowed; }
            set
            {
                if (Equals(_isLocalPrinterConnectionAllowed, value))
                {
                    return;
                }
                _isLocalPrinterConnectionAllowed = value;
                IsChanged = true;
                OnPropertyChanged(nameof(IsLocalPrinterConnectionAllowed));
            }
        }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? DnsLeakFixEnabled
        {
            get { return _dnsLeakFixEnabled; }
            set
            {
                if (Equals(_dnsLeakFixEnabled, value))
                {
                    return;
                }
                _dnsLeakFixEnabled = value;
                IsChanged = true;
                OnPropertyChanged(nameof(DnsLeakFixEnabled));
            }
        }

        private static readonly string ConfigurationDirectoryPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"config");
        private static readonly string ConfigurationFilePath = Path.Combine(ConfigurationDirectoryPath, "serviceSettings.json");

        private bool _isChanged;

        private bool _autoWifiSecEnabled = true;
        private JToken _defaultRouteBackup;

        private string[] _addedRoutes;

        private string[] _trustedSsids;
        private string[] _enforcedTrustedSsids;
        private bool _trustedSsidsEnabled;
        
        private bool? _isNetworkKillSwitchEnabled;
        private TimeSpan? _rasReconnectDelay;
        private bool? _isLocalPrinterConnectionAllowed;
        private bool? _dnsLeakFixEnabled;

        private class SettingsContractResolver : DefaultContractResolver
        {
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                // Gathers every instance property and field, public or not, and marks each
                // readable and writable, so private state can be read and set during
                // deserialization.
                var props = type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    .Select(p => CreateProperty(p, memberSerialization))
                    .Union(type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                        .Select(f => CreateProperty(f, memberSerialization)))
                    .ToList();
                props.ForEach(p => { p.Writable = true; p.Readable = true; });
                return props;
            }
        }

        static ServiceSettings()
        {
            // Load returns null when the file holds the JSON literal null, hence the fallback. An
            // exception from reading or parsing surfaces as a TypeInitializationException on first
            // use of the class.
            Instance = Load() ?? new ServiceSettings();
            // Clears the flag raised while constructing or deserializing, so the freshly loaded
            // state does not count as unsaved.
            Instance.IsChanged = false;
            Instance.initialized = true;
        }

        private ServiceSettings()
        {
            // Goes through the setters so both lists start non-null; this marks the object
            // changed, and the static constructor clears that.
            AddedRoutes = new string[] { };
            TrustedSsids = new string[] { };
        }

        private void Save()
        {
            // Serializing the object and writing the file happen under one lock, so two saves of
            // this instance never write the file at the same time.
            lock (syncRoot)
            {
                // TrustedSsids and TrustedSsidsEnabled are written from the user's own values, so
                // an enforced list is never stored under those names.
                var jObject = JObject.FromObject(this);
                jObject[nameof(TrustedSsids)] = new JArray(_trustedSsids ?? new string[] { });
                jObject[nameof(TrustedSsidsEnabled)] = _trustedSsidsEnabled;
                var json = jObject.ToString(Formatting.None);
                // Creating a directory that already exists does nothing, so this is safe to run on
                // every save.
                Directory.CreateDirectory(ConfigurationDirectoryPath);
                // Replaces the whole file with compact JSON of the current settings.
                File.WriteAllText(ConfigurationFilePath, json);
                IsChanged = false;
            }
        }

        private static ServiceSettings Load()
        {
            if (!File.Exists(ConfigurationFilePath))
            {
                return new ServiceSettings();
            }

            var settings = File.ReadAllText(ConfigurationFilePath);
            // The full file content is logged at Info level on each load.
            Logger.Info(settings);
            return JsonConvert.DeserializeObject<ServiceSettings>(settings, JsonSerializerSettings);
        }

        public void OnIsChangedChanged()
        {
            if (IsChanged)
            {
                // Both conditions are needed: without initialized, building the instance would
                // write the file back, and without CanWriteToFile, a process whose assembly name
                // does not end in ".Service" would write it.
                if (initialized && CanWriteToFile)
                {
                    Save();
                }
            }
        }

        public virtual void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate first means an unsubscribe between the null check and the call
            // cannot leave a null to invoke.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

    }
}
