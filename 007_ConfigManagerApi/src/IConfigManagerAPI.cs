using ConfigManagerApi.Constants;
using ConfigManagerApi.Identity;
using ConfigManagerApi.KeyValue;
using System;
using System.Linq;

namespace ConfigManagerApi
{
    /// <summary>
    /// Entry point for the configuration service. Most calls report failure through a false return,
    /// or SUBSCRIPTION_ID_ERROR from subscribe, rather than through exceptions.
    /// </summary>
    public interface IConfigManagerAPI
    {
        /// <summary>
        /// Call this method to read from system and load Configuration Manager cached state into memory
        /// </summary>
        /// <returns>false on error</returns>
        bool load();

        /// <summary>
        /// Call this method to initialize Configuration Manager and seed it with data if necessary
        /// </summary>
        /// <param name="deviceId">agent id</param>
        /// <param name="sid">Sid for device user</param>
        /// <param name="workingDirPath">Path to the working directory where configuration data is stored</param>
        /// <returns>false on error</returns>
        bool initialize(string deviceId, string sid, string workingDirPath);
        /// <summary>
        /// Call this method to perform a uninitialize operation in Configuration Manager
        /// </summary>
        /// <returns>false on error</returns>
        bool unInitialize();
        /// <summary>
        /// Call this method to get the instance of the identity interface
        /// </summary>
        IIdentityManager identity { get; }

        /// <summary>
        /// Call this method to get the instance of the key value interface
        /// </summary>
        IKeyValueManager keyValueStorage { get; }

        /// <summary>
        /// Call this method to perform a refresh operation in Configuration Manager
        /// </summary>
        /// <param name="deviceId">agent id</param>
        /// <param name="sid">Sid to load the configuration for</param>
        /// <param name="workingDirectoryPath">Path to the working directory where configuration data is stored</param>
        /// <returns>false on error</returns>
        bool refresh(string deviceId, string sid, string workingDirectoryPath);


        /// <summary>
        /// Call this method to update a configuration in Configuration Manager
        /// </summary>
        /// <param name="source">configuration source</param>
        /// <param name="configData">String buffer</param>
        /// <returns>false on error</returns>
        bool updateConfiguration(CMConfigurationSource source, string configData);


        /// <summary>
        /// Call this method to get a configuration in Configuration Manager
        /// </summary>
        /// <param name="source">configuration source</param>
        /// <returns>configuration data</returns>
        string getConfiguration(CMConfigurationSource source);


        /// <summary>
        /// Call this method to subscribe to changes in a configuration in Configuration Manager
        /// </summary>
        /// <param name="source">configuration source</param>
        /// <param name="subscriptionType">subscription type for the configuration data</param>
        /// <param name="callback">to handle subscription notifications</param>
        /// <returns>subscription id - CMSubscription.SUBSCRIPTION_ID_ERROR on error</returns>

        ulong subscribe(CMConfigurationSource source, CMSubscriptionType subscriptionType, Action<CMConfigurationSource, CMSubscriptionType> callback);

        /// <summary>
        /// Call this method to unsubscribe to changes in a configuration in Configuration Manager
        /// </summary>
        /// <param name="subscriptionId">subscription id</param>
        /// <returns>false on error</returns>
        bool unsubscribe(ulong subscriptionId);
    }
}
