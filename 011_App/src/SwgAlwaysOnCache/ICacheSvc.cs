using System.Threading.Tasks;

namespace CacheIpc
{
    /// <summary>The cache's IPC contract: the cached global configuration (CacheServiceAdapter).</summary>
    public interface ICacheSvc
    {
        Task<SwgAlwaysOnCache.GlobalConfigCache> GetGlobalConfigCache();
    }
}
