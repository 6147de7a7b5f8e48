using ConfigManagerApi;
using ConfigManagerApi.Constants;
using ConfigManagerApi.Identity;
using ConfigManagerApi.KeyValue;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;

namespace DorlaTor.Core.Configuration
{
    /// <summary>
    /// The agent's view of the native Configuration Manager engine: the configuration sources the
    /// SDP, the cloud and policy write, the combined values the engine resolves from them, the
    /// identity it keeps and its secure key-value storage. Each user's configuration lives under
    /// the working directory, keyed by device id and user SID.
    /// </summary>
    public class ConfigurationManager : IDisposable
    {
        private static readonly NLog.Logger Log = LogManager.GetCurrentClassLogger();

        private readonly IConfigManagerAPI _api;
        private readonly string _workingDirectory;
        private readonly DorlaTor.Core.EventReporter.IEventReporter _eventReporter;

        public ConfigurationManager(IConfigManagerAPI api, string workingDirectory, DorlaTor.Core.EventReporter.IEventReporter eventReporter)
        {
            _api = api;
            _workingDirectory = workingDirectory;
            _eventReporter = eventReporter;
        }

        public IIdentityManager Identity => _api.identity;

        public IKeyValueManager KeyValueStorage => _api.keyValueStorage;

        /// <summary>
        /// Loads the engine and its cached state; false on error.
        /// </summary>
        public bool Load()
        {
            return _api.load();
        }

        /// <summary>
        /// Opens the configuration of the device's user; false on error.
        /// </summary>
        public bool Initialize(string deviceId, string sid)
        {
            return _api.initialize(deviceId, sid, _workingDirectory);
        }

        /// <summary>
        /// Switches to another user's configuration; false on error.
        /// </summary>
        public bool Refresh(string deviceId, string sid)
        {
            return _api.refresh(deviceId, sid, _workingDirectory);
        }

        public string GetConfiguration(CMConfigurationSource source)
        {
            return _api.getConfiguration(source);
        }

        /// <summary>
        /// The value of every configuration source that holds one, to carry them over a Refresh to
        /// another user (UpdateAllConfigurations writes them back).
        /// </summary>
        public Dictionary<CMConfigurationSource, string> GetAllConfigurations()
        {
            var configurations = new Dictionary<CMConfigurationSource, string>();
            foreach (CMConfigurationSource source in Enum.GetValues(typeof(CMConfigurationSource)))
            {
                string value = GetConfiguration(source);
                if (!string.IsNullOrEmpty(value))
                {
                    configurations[source] = value;
                }
            }

            return configurations;
        }

        public void UpdateAllConfigurations(Dictionary<CMConfigurationSource, string> configurations)
        {
            foreach (var configuration in configurations)
            {
                UpdateConfiguration(configuration.Key, configuration.Value);
            }
        }

        /// <summary>
        /// Stores a source's value; a failure is logged and reported.
        /// </summary>
        public void UpdateConfiguration(CMConfigurationSource source, string configData)
        {
            if (!TryUpdateConfiguration(source, configData))
            {
                Log.Error($"Failed to update configuration source {source}");
                _eventReporter?.ReportEvent(DorlaTor.Core.EventReporter.ReportingEvent.BuildSystemEvent($"config_manager|update_failed|{source}"));
            }
        }

        public bool TryUpdateConfiguration(CMConfigurationSource source, string configData)
        {
            return _api.updateConfiguration(source, configData);
        }

        /// <summary>
        /// Calls back on changes of a source. Throws when the engine refuses the subscription.
        /// </summary>
        public ulong Subscribe(CMConfigurationSource source, CMSubscriptionType subscriptionType, Action<CMConfigurationSource, CMSubscriptionType> callback)
        {
            var id = _api.subscribe(source, subscriptionType, callback);
            if (id == CMSubscription.SUBSCRIPTION_ID_ERROR)
            {
                throw new InvalidOperationException($"The Configuration Manager refused the subscription to {source}");
            }

            return id;
        }

        /// <summary>
        /// Stores the value under its own source and returns what the engine resolves for the
        /// combined source; the value itself when nothing is resolved. A null value is not stored.
        /// </summary>
        public T StoreAndResolveConfiguration<T>(T value, CMConfigurationSource source, CMConfigurationSource combinedSource)
        {
            if (value != null)
            {
                UpdateConfiguration(source, JsonConvert.SerializeObject(value));
            }

            var combined = GetConfiguration(combinedSource);
            if (string.IsNullOrEmpty(combined))
            {
                return value;
            }

            try
            {
                return JsonConvert.DeserializeObject<T>(combined);
            }
            catch (JsonException e)
            {
                Log.Error(e, $"Unreadable combined configuration {combinedSource}");
                return value;
            }
        }

        public void Dispose()
        {
            try
            {
                _api.unInitialize();
            }
            catch (Exception e)
            {
                Log.Warn(e, "Uninitializing the Configuration Manager failed");
            }
        }
    }
}
