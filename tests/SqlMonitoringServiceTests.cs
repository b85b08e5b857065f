/*
 * Checks SqlMonitoringService as a TCP reachability probe in three cases: a local listener, a
 * loopback port with no listener and a name that cannot resolve, asserting both the per-check
 * records and the totals built from them.
 */
using System.Net;
using System.Net.Sockets;
using VelnoNix.Diagnostics;

namespace VelnoNix.Tests;

public class SqlMonitoringServiceTests
{
    [Fact]
    public async Task RunAsync_OpenPort_IsAvailable()
    {
        // Port 0 lets the system pick a free port, read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var checks = new List<SqlPortResult>();

        try
        {
            SqlMonitoringResult result = await new SqlMonitoringService().RunAsync(
                "127.0.0.1", port, 1, 1, 3000, (check, _, _) => checks.Add(check));

            Assert.NotEmpty(result.Checks);
            Assert.All(result.Checks, check => Assert.True(check.Success, check.Error));
            Assert.All(result.Checks, check => Assert.Equal("127.0.0.1", check.ResolvedIp));
            // The callback receives the same checks, in the same order, as the final result.
            Assert.Equal(checks, result.Checks);
            Assert.Equal(100, result.AvailabilityPercent);
            Assert.Equal(result.TotalChecks, result.SuccessfulChecks);
        }
        finally
        {
            // Stopped in finally so the port is released even when an assertion fails.
            listener.Stop();
        }
    }

    [Fact]
    public async Task RunAsync_ClosedPort_FailsWithError()
    {
        int port = TestSupport.FreeTcpPort();

        SqlMonitoringResult result = await new SqlMonitoringService().RunAsync("127.0.0.1", port, 1, 1);

        Assert.NotEmpty(result.Checks);
        Assert.All(result.Checks, check => Assert.False(check.Success));
        Assert.All(result.Checks, check => Assert.NotEmpty(check.Error));
        Assert.Equal(result.TotalChecks, result.FailedChecks);
        Assert.Equal(0, result.AvailabilityPercent);
        // With no successful connection the average connect time is reported as 0.
        Assert.Equal(0, result.AverageConnectTimeMs);
    }

    [Fact]
    public async Task RunAsync_UnresolvableHost_FailsBeforeConnecting()
    {
        SqlMonitoringResult result = await new SqlMonitoringService().RunAsync("no-such-host.invalid", 1433, 1, 1);

        SqlPortResult first = result.Checks[0];
        Assert.False(first.Success);
        // ResolvedIp stays empty because name resolution fails before any connect is tried.
        Assert.Empty(first.ResolvedIp);
        Assert.NotEmpty(first.Error);
    }
}
