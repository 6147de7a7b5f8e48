/*
 * Declares six parameterless asynchronous operations, each returning a Task, for an implementing
 * class to supply.
 */
using System.Threading.Tasks;

namespace App.Lifecycle
{
    internal interface IApplicationLifeCycleHandler
    {
        Task InitializeAsync();

        Task ProcessAsync();

        Task RefreshAsync();

        Task ValidateAsync();

        Task FlushAsync();

        Task ShutdownAsync();
    }
}
