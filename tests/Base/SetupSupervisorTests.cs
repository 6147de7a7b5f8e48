using System.Diagnostics;
using Xunit;

namespace Tests.Base;

public class SetupSupervisorTests
{
    private static (int ExitCode, string Output) Run(string args)
    {
        string dll = Path.Combine(AppContext.BaseDirectory, "016_SetupSupervisor.dll");
        var start = new ProcessStartInfo("dotnet", $"\"{dll}\" {args}") { RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(start);
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    [Fact]
    public void AnActionWhoseSetupCannotStartEndsWithMinusOne()
    {
        var (exitCode, output) = Run("/UILevel=2 /Action=repair");
        Assert.Equal(255, exitCode);
        Assert.EndsWith("-1", output.TrimEnd());
    }

    [Fact]
    public void CommitEndsAtOnceWithSuccess()
    {
        Assert.Equal(0, Run("/UILevel=5 /Action=commit").ExitCode);
    }
}
