/*
 * Contract to execute, validate, clean up and roll back update steps, and report errors.
 */
using System.Threading.Tasks;

namespace UpdaterCommands
{
    public interface IUpdateCommands
    {
        Task ExecuteAsync(string[] points);
        Task CleanupAsync();
        Task RollbackAsync();
        Task ValidateAsync();
        void ReportError(string productName);
    }
}
