namespace SwgAlwaysOnCache
{
    /// <summary>
    /// The service's cache of what SWG always-on needs while no one is signed in; CacheIpc's
    /// adapter hands out the cached global configuration.
    /// </summary>
    public class CacheService
    {
        public GlobalConfigCache GlobalConfigCacheValue { get; set; }
    }

    /// <summary>The cached global configuration, as CacheIpc.ICacheSvc returns it.</summary>
    public class GlobalConfigCache
    {
    }
}
