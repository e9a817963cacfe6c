/*
 * Checks the host filter, the retry backoff sequence and the click gesture against fixed inputs.
 */
using System.Linq;
using CalriNor.Services;
using Xunit;

namespace CalriNor.Tests;

public class PlayerRulesTests
{
    [Fact]
    public void OnlyThePlayersHostIsAllowed()
    {
        Assert.True(PlayerRules.IsAllowed(AppConfig.PlayerUrl));
        Assert.False(PlayerRules.IsAllowed("https://example.com/"));
        // A host that only begins with another name still fails, since the whole host must match.
        Assert.False(PlayerRules.IsAllowed("https://app.player.example.evil.com/pair"));
    }

    [Fact]
    public void RetryDelayDoublesUpToTheCap()
    {
        var delays = Enumerable.Range(1, 6).Select(PlayerRules.RetryDelayMs);
        // Doubling from 24000 would give 48000, so the cap holds it at 30000.
        Assert.Equal(new[] { 3000, 6000, 12000, 24000, 30000, 30000 }, delays);
    }

    [Fact]
    public void FiveClicksInsideTheWindowOpenSettings()
    {
        var gesture = new ClickGesture();
        Assert.Equal(new[] { false, false, false, false, true },
            new long[] { 0, 500, 1000, 1500, 2000 }.Select(gesture.Click));
        // The fifth click of the first burst cleared the queue, so this burst counts from zero.
        Assert.Equal(new[] { false, false, false, false, true },
            new long[] { 2100, 2200, 2300, 2400, 2500 }.Select(gesture.Click));
        // These clicks are 1000 ms apart, so five of them span 4000 ms, which is too slow to
        // complete the gesture.
        Assert.DoesNotContain(true, new long[] { 10000, 11000, 12000, 13000, 14000 }.Select(gesture.Click));
    }
}
