using EndpointDetection;

namespace DetectionCacheResults
{
    /// <summary>
    /// Answer of a detection cache lookup: a hit carries the cached result, a miss carries none.
    /// </summary>
    public sealed class CacheLookup
    {
        private CacheLookup(bool isHit, EndpointDetectionResult result)
        {
            IsHit = isHit;
            Result = result;
        }

        public bool IsHit { get; }

        public EndpointDetectionResult Result { get; }

        public static CacheLookup Hit(EndpointDetectionResult result) => new CacheLookup(true, result);

        public static CacheLookup Miss() => new CacheLookup(false, null);
    }
}
