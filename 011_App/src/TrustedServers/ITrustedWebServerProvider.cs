/*
 * Exposes a settable list of trusted web servers and an asynchronous, cancellable check of whether
 * a given value is trusted.
 */
using System.Collections.Generic;
using DorlaTor.Core;
using System.Threading.Tasks;
using System.Threading;

namespace TrustedServers
{
    public interface ITrustedWebServerProvider
    {
        List<TrustedWebServer> TrustedWebServers
        {
            get;
            set;
        }

        Task<bool> IsTrustedAsync(string SD, CancellationToken cancellationToken);
    }
}
