/*
 * Holds one cached detection outcome in the JSON shape that the cache service persists, and
 * converts it to and from an EndpointDetectionResult. FromResult copies the status, probe result
 * and probe IP and stamps them with the time the caller supplies. ToResult rebuilds a result from
 * those fields and leaves the timestamp out.
 */
using EndpointDetection;
using EndpointDetectionStatuses;
using Newtonsoft.Json;
// The detection outcome the cache stores is the China location status (same four outcomes).
using EndpointDetectionStatus = ChinaLocation.ChinaLocationStatus;

namespace ChinaDetectionCache;

internal sealed class CacheEntry
{
    [JsonProperty("status")]
    public EndpointDetectionStatus Status { get; set; }

    [JsonProperty("probe_result")]
    public Nullable<bool> ProbeResult { get; set; }

    [JsonProperty("probe_ip")]
    public string ProbeIp { get; set; }

    [JsonProperty("timestamp")]
    public DateTime Timestamp { get; set; }

    public EndpointDetectionResult ToResult()
    {
        var result = new EndpointDetectionResult();
        result.Status = Status;
        // A Source of "cache-hit" and a zero Elapsed mark the returned result as served from
        // storage, not measured by a fresh probe.
        result.Source = "cache-hit";
        result.ProbeResult = ProbeResult;
        result.ProbeIp = ProbeIp;
        result.Elapsed = TimeSpan.Zero;
        return result;
    }

    public static CacheEntry FromResult(EndpointDetectionResult result, DateTime timestamp)
    {
        return new CacheEntry
        {
            Status = result.Status,
            ProbeResult = result.ProbeResult,
            ProbeIp = result.ProbeIp,
            Timestamp = timestamp
        };
    }
}
