/*
 * Contract that returns a single boolean flag asynchronously.
 */
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace ServiceStartupFixes
{
    public interface IAsyncFlagProvider
    {
        Task<bool> GetFlagAsync();
    }
}
