using System.Threading.Tasks;

namespace Tt75JdPIt8YlvL6e3w
{
    /// <summary>
    /// Stages of the updater's life; the shown code fixes no call order, so callers decide the
    /// sequence.
    /// </summary>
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
