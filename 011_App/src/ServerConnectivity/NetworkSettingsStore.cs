using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ServerConnectivity
{
    /// <summary>
    /// The trusted web servers and the HTTPS check against them, as the trusted network monitor
    /// uses them. TrustedServerClient implements it.
    /// </summary>
    public interface NetworkSettingsStore
    {
        List<TrustedWebServer> TrustedWebServers { get; set; }

        Task<bool> CheckServerReachableAsync(string serverAddress, CancellationToken token);
    }
}
