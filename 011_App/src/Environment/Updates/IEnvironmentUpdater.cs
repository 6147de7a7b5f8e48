/*
 * Applies an environment by name asynchronously and reports its status as a string.
 */
using System.Threading.Tasks;

namespace EnvironmentUpdates;

public interface IEnvironmentUpdater
{
    Task UpdateEnvironment(string environment);

    string GetUpdateStatus();
}
