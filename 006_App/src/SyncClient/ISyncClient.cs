/*
 * Declares a client with asynchronous connect, disconnect, status refresh and string-argument
 * batch submission, plus a synchronous setter for the source name.
 */
using System.Threading.Tasks;

namespace SyncClient
{
    public interface ISyncClient
    {
        Task SubmitBatchAsync(string[] args);
        Task ConnectAsync();
        Task DisconnectAsync();
        Task RefreshStatusAsync();

        void SetSourceName(string path);
    }
}
