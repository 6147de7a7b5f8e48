using DorlaTor.Core.Misc;
using Xunit;

namespace Tests.Core;

public class VersionHelperTests
{
    [Theory]
    [InlineData("1.2.3.4", "1.2.3", false)]
    [InlineData("1.2.2.9", "1.2.3", true)]
    [InlineData("1.2.3", "1.2.3.1", true)]
    [InlineData("2.0.0.0", "1.9.9.9", false)]
    public void UpdateIsNeededOnlyForAHigherVersionAtTheTargetsPrecision(string current, string target, bool expected)
    {
        Assert.Equal(expected, VersionHelper.NeedUpdateTo(new Version(current), new Version(target)));
    }

    [Fact]
    public void DowngradeAndRolloutCompareTheSameWay()
    {
        Assert.True(VersionHelper.NeedDowngradeTo(new Version("1.3.0.7"), new Version("1.2.9")));
        Assert.False(VersionHelper.NeedDowngradeTo(new Version("1.2.9.7"), new Version("1.2.9")));
        Assert.True(VersionHelper.NeedRolloutTo(new Version("1.3.0.7"), new Version("1.2.9")));
        Assert.False(VersionHelper.NeedRolloutTo(new Version("1.2.9.7"), new Version("1.2.9")));
        Assert.Equal(new Version("1.2.9"), VersionHelper.AtPrecisionOf(new Version("1.2.9.7"), new Version("4.0.1")));
    }

    [Fact]
    public void NothingDownloadedYetCountsAsOlderAndNoTargetAsNothingToDo()
    {
        Assert.True(VersionHelper.NeedUpdateTo(null, new Version("1.0")));
        Assert.False(VersionHelper.NeedUpdateTo(new Version("1.0"), null));
        Assert.False(VersionHelper.NeedDowngradeTo(null, new Version("1.0")));
    }
}
