/*
 * Calls ProcessTerminator.ForceExit with the exit code and a fixed 2000.
 */
namespace DorlaTor.ViewModel.Wrappers.ExternalModulesWrappers;

public class ProcessExitService : IProcessExitService
{
    public void ForceExit(int exitCode)
    {
        ProcessTerminator.ForceExit(exitCode, 2000);
    }
}
