/*
 * Declares an asynchronous update lifecycle: eight parameterless steps returning Task, plus a
 * readiness check returning Task<bool>.
 */
using System.Threading.Tasks;

namespace UpdateWorkflow;

public interface IUpdateWorkflow
{
    Task PrepareAsync();
    Task ExecuteAsync();
    Task CommitAsync();
    Task FinalizeAsync();
    Task ValidateAsync();
    Task CleanupAsync();
    Task StartAsync();
    Task StopAsync();

    Task<bool> IsReadyAsync();
}
