/*
 * Pings loopback, where every reply arrives, and an unresolvable .invalid name, where each request
 * still counts as sent and lost.
 */
using VelnoNix.Diagnostics;

namespace VelnoNix.Tests;

public class PingServiceTests
{
    [Fact]
    public async Task RunAsync_Loopback_AllRepliesCome()
    {
        var log = new List<string>();

        PingResult result = await new PingService().RunAsync("127.0.0.1", 3, log.Add);

        Assert.True(result.Success);
        Assert.Equal(3, result.SentPackets);
        Assert.Equal(3, result.ReceivedPackets);
        Assert.Equal(0, result.PacketLoss);
        Assert.Equal(3, result.SuccessfulPings.Count);
        // The callback gets one line per reply, three here.
        Assert.Equal(3, log.Count);
    }

    [Fact]
    public async Task RunAsync_UnresolvableName_CountsEveryRequestAsLost()
    {
        // Two requests give 2 lost packets and 100 percent loss.
        PingResult result = await new PingService().RunAsync("no-such-host.invalid", 2);

        Assert.False(result.Success);
        Assert.Equal(2, result.LostPackets);
        Assert.Equal(100, result.PacketLoss);
        Assert.Empty(result.SuccessfulPings);
    }
}
