/*
 * Defines the contract for a regional mode flag that is refreshed asynchronously on network
 * changes, with cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Regional.Network
{
    public interface IRegionalMode
    {
        bool IsInChinaMode { get; }
        /// <summary>
        /// Callers that omit the reason get UnknownEvent.
        /// </summary>
        Task OnNetworkChangedAsync(CancellationToken cancellationToken, NetworkChangeReason networkChangeEventType = NetworkChangeReason.UnknownEvent);
        bool OnChinaLicenseMissing();
    }
}
