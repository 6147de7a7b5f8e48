using System;
using DorlaTor.Core.Misc;
using Xunit;

namespace Tests.CoreModels;

public class MultiSetComparerTests
{
    [Fact]
    public void ListsAreEqualWithTheSameElementsInAnyOrderButNotWithOtherCounts()
    {
        var comparer = new MultiSetComparer<string>(StringComparer.Ordinal);

        Assert.True(comparer.Equals(new[] { "a", "b" }, new[] { "b", "a" }));
        Assert.False(comparer.Equals(new[] { "a", "a" }, new[] { "a" }));
        Assert.False(comparer.Equals(new[] { "a" }, new[] { "A" }));
        Assert.False(comparer.Equals(new[] { "a" }, null));
    }
}
