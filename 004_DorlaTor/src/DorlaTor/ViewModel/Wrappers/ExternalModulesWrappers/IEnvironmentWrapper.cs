/*
 * Declares one Exit operation taking the process exit code.
 */
namespace DorlaTor.ViewModel.Wrappers.ExternalModulesWrappers
{
  public interface IEnvironmentWrapper
  {
    void Exit(int exitCode);
  }
}
