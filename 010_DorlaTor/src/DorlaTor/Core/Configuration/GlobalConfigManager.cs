using System;
using System.Collections.Generic;

namespace DorlaTor.Core.Configuration
{
    /// <summary>
    /// Holds the global configuration (stored per user as globalConfig.json, where the uninstall
    /// confirmation reads its pre-shared key) and tells the parts that subscribed when a feature
    /// flag or a property of it changes with a configuration from the backend.
    /// </summary>
    public class GlobalConfigManager : ConfigManagerBase
    {
        private readonly Dictionary<string, List<Action<bool>>> _flagSubscribers = new Dictionary<string, List<Action<bool>>>();
        private readonly List<Action<GlobalConfig, GlobalConfig>> _propertySubscribers = new List<Action<GlobalConfig, GlobalConfig>>();

        public GlobalConfig GlobalConfig { get; private set; }

        /// <summary>
        /// The feature flags of the last configuration that came from the backend; null before the
        /// first one.
        /// </summary>
        public IReadOnlySet<string> LastBackendFeatureFlags { get; private set; }

        /// <summary>
        /// Raised after a configuration from the backend was taken and its subscribers told.
        /// </summary>
        public event Action BackendConfigApplied;

        protected override string FileName => "globalConfig.json";

        protected override Type ConfigType => typeof(GlobalConfig);

        protected override ConfigBase CurrentConfig
        {
            get => GlobalConfig;
            set => GlobalConfig = (GlobalConfig)value;
        }

        /// <summary>
        /// Calls the handler whenever the flag is turned on or off, and gives whether it is on now.
        /// </summary>
        public bool SubscribeToFeatureFlag(string flag, Action<bool> onChanged)
        {
            lock (SyncRoot)
            {
                if (!_flagSubscribers.TryGetValue(flag, out var handlers))
                {
                    handlers = new List<Action<bool>>();
                    _flagSubscribers[flag] = handlers;
                }

                handlers.Add(onChanged);
                return IsFlagOn(GlobalConfig, flag);
            }
        }

        public void UnsubscribeToFeatureFlag(string flag, Action<bool> onChanged)
        {
            lock (SyncRoot)
            {
                if (_flagSubscribers.TryGetValue(flag, out var handlers))
                {
                    handlers.Remove(onChanged);
                }
            }
        }

        /// <summary>
        /// Calls the handler with the property's new value whenever a new configuration changes it.
        /// </summary>
        public void SubscribeToProperty<T>(Func<GlobalConfig, T> property, Action<T> onChanged)
        {
            lock (SyncRoot)
            {
                _propertySubscribers.Add((previous, current) =>
                {
                    T oldValue = previous == null ? default : property(previous);
                    T newValue = current == null ? default : property(current);
                    if (!EqualityComparer<T>.Default.Equals(oldValue, newValue))
                    {
                        onChanged(newValue);
                    }
                });
            }
        }

        /// <summary>
        /// Takes a configuration from the backend: stores it for the current user and tells the
        /// subscribers of every flag and property it changed.
        /// </summary>
        public void OnGlobalConfigReceived(GlobalConfig config)
        {
            GlobalConfig previous;
            var changedFlags = new List<(Action<bool> Handler, bool IsOn)>();
            List<Action<GlobalConfig, GlobalConfig>> propertySubscribers;
            lock (SyncRoot)
            {
                previous = GlobalConfig;
                GlobalConfig = config;
                LastBackendFeatureFlags = config?.FeatureFlags;
                foreach (var pair in _flagSubscribers)
                {
                    bool isOn = IsFlagOn(config, pair.Key);
                    if (isOn != IsFlagOn(previous, pair.Key))
                    {
                        pair.Value.ForEach(handler => changedFlags.Add((handler, isOn)));
                    }
                }

                propertySubscribers = new List<Action<GlobalConfig, GlobalConfig>>(_propertySubscribers);
            }

            if (!string.IsNullOrEmpty(Sid) && config != null)
            {
                SaveConfig(Sid, config);
            }

            foreach (var (handler, isOn) in changedFlags)
            {
                Notify(() => handler(isOn));
            }

            foreach (var subscriber in propertySubscribers)
            {
                Notify(() => subscriber(previous, config));
            }

            BackendConfigApplied?.Invoke();
        }

        /// <summary>
        /// Stores the current configuration for a user, so the uninstall confirmation run in that
        /// user's session finds its pre-shared key.
        /// </summary>
        public void SaveUninstallKeyConfig(string sid)
        {
            if (GlobalConfig != null && !string.IsNullOrEmpty(sid))
            {
                SaveConfig(sid, GlobalConfig);
            }
        }

        private static bool IsFlagOn(GlobalConfig config, string flag)
        {
            return config?.FeatureFlags?.Contains(flag) == true;
        }

        private static void Notify(Action notify)
        {
            try
            {
                notify();
            }
            catch (Exception e)
            {
                Logger.Error(e, "A global configuration subscriber failed");
            }
        }
    }
}
