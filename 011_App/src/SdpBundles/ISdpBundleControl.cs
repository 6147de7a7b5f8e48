/*
 * Declares control of a DPC bundle: listeners receiving a DpcNotice, state queries and setters,
 * asynchronous enable, refresh, clear and fetch, and synchronous prepare, activate, release, save
 * and disable steps.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DpcNotices;
using DpcResults;

namespace SdpBundles
{
    public interface ISdpBundleControl
    {
        void AddBundleListener(Action<DpcNotice> listener);
        void RemoveBundleListener(Action<DpcNotice> listener);
        DpcNotice GetBundle();
        bool IsBundleLoaded();
        DpcResultSnapshot GetBundleInfo();
        void SetBundleState(bool enabled, object bundle);
        void UpdateSdpV2Bundle(bool enabled, object dpcBundle);
        Task EnableBundleAsync(bool enabled);
        Task RefreshBundleAsync();
        Task ClearBundleAsync();
        void PrepareBundle();
        void ActivateBundle();
        void ReleaseBundle();
        void SaveBundle();
        void Disable();
        /// <summary>
        /// The token defaults to CancellationToken.None when omitted.
        /// </summary>
        Task<DpcNotice> FetchBundleAsync(CancellationToken ct = default);
    }
}
