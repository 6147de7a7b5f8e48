using DorlaTor.Core;
using Xunit;

namespace Tests.Core;

public class UtilsTests
{
    [Fact]
    public void AProgramRunsAsTheServiceNamedAfterItsExecutable()
    {
        string executable = Environment.GetCommandLineArgs()[0];

        string serviceName = Utils.GetDefaultServiceName();

        Assert.Equal(Path.GetFileNameWithoutExtension(executable), serviceName);
        Assert.Equal(DorlaTorProcess.ExeName, serviceName);
    }
}
