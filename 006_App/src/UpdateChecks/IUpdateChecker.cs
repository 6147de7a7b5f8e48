/*
 * Declares an internal contract for an asynchronous update check that yields a boolean.
 */
using System.Threading.Tasks;

namespace UpdateChecks
{
    internal interface IUpdateChecker
    {
        Task<bool> CheckForUpdateAsync();
    }
}
