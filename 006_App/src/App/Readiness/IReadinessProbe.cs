/*
 * Declares an internal contract for an asynchronous check returning true or false.
 */
using System.Threading.Tasks;

namespace App.Readiness
{
    internal interface IReadinessProbe
    {
        Task<bool> IsReadyAsync();
    }
}
