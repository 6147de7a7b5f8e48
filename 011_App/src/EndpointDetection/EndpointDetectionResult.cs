using EndpointDetectionStatus = ChinaLocation.ChinaLocationStatus;

namespace EndpointDetection
{
    /// <summary>
    /// Result of a China endpoint detection as the detection cache stores and returns it. Source
    /// tells where it came from ("cache-hit" when served from the cache).
    /// </summary>
    public sealed class EndpointDetectionResult
    {
        public EndpointDetectionStatus Status { get; set; }

        public string Source { get; set; }

        public bool? ProbeResult { get; set; }

        public string ProbeIp { get; set; }

        public TimeSpan Elapsed { get; set; }

        public bool IsChina() => Status == EndpointDetectionStatus.InChina;
    }
}
