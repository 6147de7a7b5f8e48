using DorlaTor.Core.InterProcCommunication;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Misc.CommandLine;
using Xunit;

namespace Tests.Core;

public class CommandLineTests
{
    [Fact]
    public void TheFirstArgumentSelectsAVerbWhateverItsCase()
    {
        string[] received = null;
        var processor = new CommandLineProcessor(new[]
        {
            new Tuple<string, CommandLineHandler>("installAndStart", args => { received = args; return true; }),
            new Tuple<string, CommandLineHandler>("stop", args => false),
        });

        Assert.True(processor.ProcessCommands(new[] { "INSTALLANDSTART", "-x" }));
        Assert.Equal(new[] { "INSTALLANDSTART", "-x" }, received);
        Assert.False(processor.ProcessCommands(new[] { "Stop" }));
    }

    [Fact]
    public void WithoutAKnownVerbTheProgramRunsOn()
    {
        bool called = false;
        var processor = new CommandLineProcessor(new[] { new Tuple<string, CommandLineHandler>("start", args => called = true) });

        Assert.False(processor.ProcessCommands(Array.Empty<string>()));
        Assert.False(processor.ProcessCommands(new[] { "restart", "start" }));
        Assert.False(called);
    }

    [Fact]
    public void StartReasonsTravelAsOneArgument()
    {
        string argument = AppStartReasonCmdArg.Compose(AppStartReasons.UpdateFailed | AppStartReasons.ManualUpdate);

        Assert.Equal(AppStartReasons.UpdateFailed | AppStartReasons.ManualUpdate, AppStartReasonCmdArg.Parse("/background " + argument + " /settings"));
        Assert.Equal(AppStartReasons.None, AppStartReasonCmdArg.Parse("/background /settings"));
    }
}
