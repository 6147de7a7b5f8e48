using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace u8hPghY1Whta5Cks3q6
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
