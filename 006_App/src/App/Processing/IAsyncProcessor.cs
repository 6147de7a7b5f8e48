/*
 * Declares a processor that starts, processes or flushes work asynchronously, with process and one
 * flush overload taking a callback link.
 */
using System.Threading.Tasks;
using App.Updates;
using App.Lifecycle;
using DorlaTor.Core.Updater;

namespace App.Processing
{
    public interface IAsyncProcessor
    {
        public Task StartAsync();

        Task ProcessAsync(string callbackLink);

        Task FlushAsync();

        Task FlushAsync(string callbackLink);
    }
}
