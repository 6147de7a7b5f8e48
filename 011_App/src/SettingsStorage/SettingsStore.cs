namespace SettingsStorage {
    using System;
    using System.Collections.Concurrent;
    using DorlaTor.Core.Storage;

    /// <summary>
    /// Main facility to keep configurations.
    /// </summary>
    public class SettingsStore {
        /// <summary>
        /// Lazy loaded settings collection.
        /// </summary>
        private readonly ConcurrentDictionary<Type, object> storages;

        /// <summary>
        /// The security identifier the settings belong to.
        /// </summary>
        private readonly string sid;

        /// <summary>
        /// Initializes a new instance of the <see cref="SettingsStore" /> class.
        /// </summary>
        /// <param name="sid">The security identifier.</param>
        public SettingsStore(string sid) {
            // One storage object per settings type, created on first use and then reused for this
            // SID.
            storages = new ConcurrentDictionary<Type, object>();
            this.sid = sid;
        }

        /// <summary>
        /// Gets the security identifier the settings belong to.
        /// </summary>
        public string Sid {
            get { return sid; }
        }

        /// <summary>
        /// Returns the configuration data from the lazy loaded collection.
        /// Reads config from hard drive if it does not exist.
        /// </summary>
        /// <typeparam name="TSettings">Configuration class.</typeparam>
        /// <returns>Deserialized data.</returns>
        public TSettings LoadSettings<TSettings>() where TSettings: new() {
            return GetStorage<TSettings>().Load();
        }

        /// <summary>
        /// Saves the configuration data to the lazy loaded collection and hard drive.
        /// </summary>
        /// <typeparam name="TSettings">Configuration class.</typeparam>
        /// <param name="settings">Serialized data.</param>
        public void SaveSettings<TSettings>(TSettings settings) where TSettings : new() {
            GetStorage<TSettings>().Save(settings);
        }

        /// <summary>
        /// Retrives the configuration data storage.
        /// </summary>
        /// <typeparam name="TSettings">Configuration class.</typeparam>
        /// <returns>Storage object.</returns>
        public IStorage<TSettings> GetStorage<TSettings>() where TSettings : new() {
            // GetOrAdd may call the factory more than once under contention, but only one storage
            // is kept per type, so every caller for a type shares it.
            return (IStorage<TSettings>)storages.GetOrAdd(
                typeof(TSettings),
                type => FileStorage<TSettings>.ForSid(Sid));
        }
    }
}
