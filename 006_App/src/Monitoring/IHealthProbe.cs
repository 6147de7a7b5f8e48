/*
 * Declares a single asynchronous check that completes with a boolean result.
 */
using System.Threading.Tasks;

namespace Monitoring
{
    internal interface IHealthProbe
    {
        Task<bool> CheckHealthAsync();
    }
}
