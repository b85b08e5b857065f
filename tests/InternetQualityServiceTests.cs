/*
 * Runs InternetQualityService against two loopback addresses and one name in the reserved .invalid
 * domain, which cannot resolve, then checks that results keep the input order and what the
 * progress callback receives.
 */
using VelnoNix.Diagnostics;

namespace VelnoNix.Tests;

public class InternetQualityServiceTests
{
    [Fact]
    public async Task RunAsync_PingsEachTargetInTurn()
    {
        var progress = new List<int>();

        List<InternetTargetResult> results = await new InternetQualityService().RunAsync(
            [("Loopback", "127.0.0.1"), ("Second loopback", "127.0.0.2"), ("Nowhere", "no-such-host.invalid")],
            progressCallback: (value, _) => progress.Add(value));

        Assert.Equal(["Loopback", "Second loopback", "Nowhere"], results.Select(result => result.Name));

        foreach (InternetTargetResult reachable in results.Take(2))
        {
            Assert.True(reachable.Success);
            Assert.Equal(0, reachable.PacketLoss);
            Assert.Equal("OK", reachable.StatusText);
        }

        InternetTargetResult unreachable = results[2];
        Assert.Equal("no-such-host.invalid", unreachable.Host);
        Assert.False(unreachable.Success);
        Assert.Equal(100, unreachable.PacketLoss);
        Assert.Equal("FAILED", unreachable.StatusText);

        // Each target reports before and after its ping, as a share of three in integer division:
        // 0 and 33, then 33 and 66, then 66 and 100.
        Assert.Equal([0, 33, 33, 66, 66, 100], progress);
    }
}
