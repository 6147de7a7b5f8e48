using System.Threading;
using System.Threading.Tasks;
using ChinaDetection;

namespace ChinaGeo
{
    /// <summary>
    /// Decides whether the agent is in China from its public IP and keeps the last verdict and
    /// address until the network changes. ChinaPublicIpDetector implements it.
    /// </summary>
    public interface ChinaGeoDetector
    {
        Task<ChinaDetectionResult> DetectAsync(CancellationToken ct);

        void OnNetworkChanged();

        void InvalidateAddress();

        string GetCachedAddress();

        bool ShouldRefresh();
    }
}
