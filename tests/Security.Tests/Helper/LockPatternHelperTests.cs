/*
 * Pins down LockPatternHelper's expected results: parsing with mixed separators and a repeated and
 * an out-of-range dot, grid reading, formatting back, and the dot between two others.
 */
using ZendeRix.Helper;

namespace Security.Tests.Helper;

public class LockPatternHelperTests
{
    [Fact]
    public void StoredPatternRoundTripsAndDropsBadDots()
    {
        Assert.Equal(new[] { 1, 2, 3, 6 }, LockPatternHelper.Parse("1-2,3>6-6-10"));
        Assert.Equal(5, LockPatternHelper.ParseGrid("9:1-2"));
        Assert.Equal("4:1-16", LockPatternHelper.Format(4, LockPatternHelper.Parse("4:1-16-17")));
        Assert.Equal(new[] { 2 }, LockPatternHelper.DotsBetween(1, 3, 3));
    }
}
