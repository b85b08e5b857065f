/*
 * Checks DnsRunner and DnsTestService against the loopback DNS server from the shared fixture. It
 * covers direct queries that return an answer or a response code, system lookups after host
 * normalisation, and empty names rejected up front.
 */
using VelnoNix.Diagnostics;
using VelnoNix.Engine;

namespace VelnoNix.Tests;

[Collection("loopback servers")]
public class DnsRunnerTests
{
    /// <summary>
    /// A single resolver, so each host yields one direct result.
    /// </summary>
    private static readonly (string Name, string Address)[] Resolvers = [("Loopback", LoopbackServers.DnsAddress)];

    [Fact]
    public async Task RunAsync_DirectQueries_CarryTheAnswerOrTheResponseCode()
    {
        var log = new List<string>();
        var progress = new List<int>();

        // The first list holds hosts for system DNS; the second holds hosts for direct queries
        // sent to each resolver.
        List<DnsTestResult> results = await new DnsRunner().RunAsync(
            [],
            [LoopbackServers.KnownHost, "unknown.example"],
            Resolvers,
            log.Add,
            (value, _) => progress.Add(value),
            CancellationToken.None);

        Assert.Equal(2, results.Count);

        DnsTestResult answered = results[0];
        Assert.True(answered.Success, answered.Error);
        Assert.Equal("Direct resolver", answered.TestType);
        Assert.Equal("NoError", answered.ResponseCode);
        Assert.Equal([LoopbackServers.KnownAddress], answered.ResolvedAddresses);

        // The fixture answers only its known host and refuses other names, so the second query
        // must surface Refused as a failure.
        DnsTestResult refused = results[1];
        Assert.False(refused.Success);
        Assert.Equal("Refused", refused.ResponseCode);
        Assert.Equal("Resolver returned Refused.", refused.Error);

        Assert.Contains(log, line => line.StartsWith("DNS OK - Loopback (127.0.0.1) - " + LoopbackServers.KnownHost));
        Assert.Contains("DNS diagnostics completed: 1/2 successful.", log);
        // Two queries report exactly these values, so any change to the runner's progress range
        // breaks this assertion.
        Assert.Equal([89, 94], progress);
    }

    [Fact]
    public async Task RunAsync_SystemHosts_AreNormalizedThenResolved()
    {
        // Blank entries, IP literals and case or trailing-dot duplicates leave one host to test.
        List<DnsTestResult> results = await new DnsRunner().RunAsync(
            ["localhost", " LOCALHOST. ", "127.0.0.1", " "],
            [],
            Resolvers,
            null,
            null,
            CancellationToken.None);

        DnsTestResult result = Assert.Single(results);
        Assert.Equal("System DNS", result.TestType);
        Assert.Equal("localhost", result.Host);
        Assert.True(result.Success, result.Error);
        // Either loopback address is accepted, since the system resolver may return IPv4 or IPv6
        // for localhost.
        Assert.Contains(result.ResolvedAddresses, address => address is "127.0.0.1" or "::1");
    }

    [Fact]
    public async Task EmptyHost_IsRejectedBeforeAnyQuery()
    {
        var service = new DnsTestService();

        DnsTestResult direct = await service.QueryResolverAsync(" ", "Loopback", LoopbackServers.DnsAddress, 3000, CancellationToken.None);
        DnsTestResult system = await service.ResolveWithSystemDnsAsync("", 3000, CancellationToken.None);

        // The empty response code and zero time show that both methods return before sending
        // anything.
        foreach (DnsTestResult result in new[] { direct, system })
        {
            Assert.False(result.Success);
            Assert.Equal("Host name is empty.", result.Error);
            Assert.Empty(result.ResponseCode);
            Assert.Equal(0, result.ResolutionTimeMs);
        }
    }
}
