/*
 * Checks that Expirable hands out its value only before its expiry.
 */
using FENMERIO.TorsaTec;
using Xunit;

namespace FENMERIO.Tests;

public class ExpirableTests
{
    [Fact]
    public void ValueReadsUntilExpiryThenThrows()
    {
        // One constructor takes a number, the other an absolute expiry time already passed.
        var live = new Expirable<string>("token", 60);
        Assert.True(live.IsValid);
        Assert.Equal("token", live.Value);

        var expired = new Expirable<string>("token", DateTimeOffset.UtcNow.AddSeconds(-1));
        Assert.False(expired.IsValid);
        // An expired value throws a plain Exception rather than returning a stale value.
        Assert.Throws<Exception>(() => expired.Value);
    }
}
