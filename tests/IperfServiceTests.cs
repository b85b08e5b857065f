/*
 * Covers two ways IperfService fails: a server string carrying extra options is refused, and a run
 * against a loopback port with no listener ends with iperf's own error.
 */
using VelnoNix.Diagnostics;

namespace VelnoNix.Tests;

public class IperfServiceTests
{
    [Fact]
    public async Task RunAsync_ServerThatIsNotAHostName_IsRejectedBeforeStarting()
    {
        var log = new List<string>();

        IperfResult result = await new IperfService().RunAsync("127.0.0.1 -R --logfile x", 5201, 1, 1, false, log.Add);

        Assert.False(result.Success);
        Assert.Equal("Invalid server address: 127.0.0.1 -R --logfile x", result.ErrorMessage);
        Assert.Equal([result.ErrorMessage], log);
        // Empty raw output shows no process output was captured for the rejected address.
        Assert.Empty(result.RawOutput);
    }

    [Fact]
    public async Task RunAsync_UnreachableServer_FailsWithIperfsOwnError()
    {
        var progress = new List<string>();

        IperfResult result = await new IperfService().RunAsync(
            "127.0.0.1", TestSupport.FreeTcpPort(), 1, 1, true, progressCallback: (_, text) => progress.Add(text));

        Assert.Equal("Download", result.TestType);
        Assert.False(result.Success);
        Assert.NotEqual(0, result.ExitCode);
        Assert.Contains("unable to connect", result.ErrorMessage);
        Assert.Empty(result.Samples);
        Assert.Equal("Download test failed", progress[^1]);
    }
}
