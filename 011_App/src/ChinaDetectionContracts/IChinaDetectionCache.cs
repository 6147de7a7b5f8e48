using DetectionCacheResults;
using EndpointDetection;

namespace ChinaDetectionContracts
{
    /// <summary>
    /// Keeps China detection results per detection type, so a restart need not probe again.
    /// </summary>
    public interface IChinaDetectionCache
    {
        CacheLookup GetCachedResult(string detectionType);

        void StoreResult(string detectionType, EndpointDetectionResult result);

        void ClearCache();
    }
}
