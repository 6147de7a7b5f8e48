namespace DorlaTor.Core.WebApiInterface
{
    /// <summary>
    /// How a backend call is retried when no answer comes or the server fails (5xx, 429).
    /// </summary>
    public class RequestOptions
    {
        public int NumRetries { get; set; }

        public bool UseExponentialBackoff { get; set; }

        // Each wait is the previous one times this ratio when the backoff is exponential.
        public int BackoffRatio { get; set; } = 2;
    }
}
