/*
 * Declares internal control of an external process: start it, optionally under a named account,
 * and query, await or stop it.
 */
namespace ProcessControl
{
    internal interface IProcessRunner
    {
        string GetProcessPath();
        bool IsRunning();
        bool WaitForExit();
        bool StartProcess(string path, string arguments, string workingDirectory);
        bool stop();
        bool StartProcessAs(string path, string arguments, string account);
    }
}
