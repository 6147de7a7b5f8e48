/*
 * Declares four awaitable operations for running or completing a workflow, two of which take a
 * string argument.
 */
using System.Threading.Tasks;

namespace AsyncWorkflow
{
    public interface IWorkflowRunner
    {
        Task RunAsync();

        Task RunWithInputAsync(string serverConfigFilePath);

        Task CompleteAsync();

        Task CompleteWithInputAsync(string filterSelector);
    }
}
