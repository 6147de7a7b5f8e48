using System.Threading;
using System.Threading.Tasks;
using ApplyResult = global::ChinaConnectivity.ChinaCheckTrigger;

namespace ChinaConnectivityContracts
{
    /// <summary>
    /// The China connectivity manager as the network monitor and the SDP channel coordinator see
    /// it: a network change to evaluate, and a lost China license to recover from.
    /// ChinaConnectivity.ChinaConnectivityManager implements it.
    /// </summary>
    public interface ChinaConnectivityManager
    {
        Task OnNetworkChangedAsync(CancellationToken ct, ApplyResult trigger = ApplyResult.NetworkChange);

        bool OnChinaLicenseMissing();
    }
}
