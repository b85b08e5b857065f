/*
 * Runs a batch of DNS tests one at a time: every cleaned host for the system resolver first, then
 * every direct-query host against each resolver in turn, all through one DnsTestService with a
 * fixed 3000 ms timeout per lookup. Each result is logged as one OK or FAILED line and counted
 * toward progress in the 85–94 range, and the number of successes is logged at the end. The
 * caller's token is checked before each test and passed into each lookup, so a cancellation ends
 * the run with an exception rather than a partial list.
 */
using System.Net;
using System.Net.Sockets;
using VelnoNix.Diagnostics;

namespace VelnoNix.Engine;

/// <summary>
/// Runs DNS diagnostics in one typed location.
/// The run first uses Windows' configured DNS servers for ordinary host names, then measures the same
/// host names directly through public resolvers. Numeric IP addresses are excluded because DNS is not
/// involved in reaching them.
/// </summary>
public sealed class DnsRunner
{
    private const int TimeoutMs = 3000;

    public async Task<List<DnsTestResult>> RunAsync(
        IEnumerable<string> systemHosts,
        IEnumerable<string> directQueryHosts,
        IEnumerable<(string Name, string Address)> resolverList,
        Action<string>? logCallback,
        Action<int, string>? progressCallback,
        CancellationToken cancellationToken)
    {
        var results = new List<DnsTestResult>();
        var normalizedSystemHosts = NormalizeHosts(systemHosts);
        var normalizedDirectHosts = NormalizeHosts(directQueryHosts);

        var resolvers = resolverList
            .Select(resolver => new ResolverDefinition(resolver.Name, resolver.Address))
            .ToArray();

        // For example, 2 system hosts, 3 direct hosts and 2 resolvers give 2 + 3 × 2 = 8 tests.
        int totalTests = normalizedSystemHosts.Count + (normalizedDirectHosts.Count * resolvers.Length);
        int completedTests = 0;

        logCallback?.Invoke("Starting DNS diagnostics...");
        logCallback?.Invoke("System DNS tests use the DNS servers configured in Windows.");
        // Resolver names are joined with " and ", so the line reads naturally for two resolvers.
        logCallback?.Invoke(
            "Direct resolver tests send DNS queries directly to " +
            string.Join(" and ", resolvers.Select(resolver => resolver.Name)) +
            " on UDP port 53.");
        logCallback?.Invoke("");

        DnsTestService dnsTestService = new DnsTestService();

        foreach (string host in normalizedSystemHosts)
        {
            cancellationToken.ThrowIfCancellationRequested();

            DnsTestResult result = await dnsTestService
                .ResolveWithSystemDnsAsync(host, TimeoutMs, cancellationToken);

            results.Add(result);
            LogResult(result, logCallback);
            completedTests++;
            ReportProgress(completedTests, totalTests, progressCallback);
        }

        // The loop is resolver-major, so all hosts for one resolver are logged together before the
        // next resolver starts.
        foreach (ResolverDefinition resolver in resolvers)
        {
            foreach (string host in normalizedDirectHosts)
            {
                cancellationToken.ThrowIfCancellationRequested();

                DnsTestResult result = await dnsTestService.QueryResolverAsync(
                    host,
                    resolver.Name,
                    resolver.Address,
                    TimeoutMs,
                    cancellationToken);

                results.Add(result);
                LogResult(result, logCallback);
                completedTests++;
                ReportProgress(completedTests, totalTests, progressCallback);
            }
        }

        logCallback?.Invoke("");

        int successfulTests = results.Count(item => item.Success);
        logCallback?.Invoke($"DNS diagnostics completed: {successfulTests}/{results.Count} successful.");
        logCallback?.Invoke("");

        return results;
    }

    private static List<string> NormalizeHosts(IEnumerable<string> hosts)
    {
        return hosts
            .Where(host => !string.IsNullOrWhiteSpace(host))
            .Select(host => host.Trim().TrimEnd('.'))
            .Where(host => !IPAddress.TryParse(host, out _))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static void LogResult(DnsTestResult result, Action<string>? logCallback)
    {
        // System results are labelled generically; direct results show the resolver's name and
        // address.
        string resolver = result.TestType.Equals("System DNS", StringComparison.OrdinalIgnoreCase)
            ? "System DNS"
            : $"{result.ResolverName} " +
              $"({result.ResolverAddress})";

        if (result.Success)
        {
            logCallback?.Invoke(
                $"DNS OK - {resolver} - " +
                $"{result.Host} - " +
                $"{result.ResolutionTimeMs} ms - " +
                $"{result.ResolvedAddressesText}");
        }
        else
        {
            logCallback?.Invoke(
                $"DNS FAILED - {resolver} - " +
                $"{result.Host} - " +
                $"{result.ResponseCode} - " +
                $"{result.Error}");
        }
    }

    /// <summary>
    /// Maps completion onto 85–94: e.g. 3 of 10 gives 85 + round(2.7) = 88. Math.Round rounds
    /// halves to even, so 1 of 18 (0.5) stays at 85. With no tests at all, progress jumps straight
    /// to 94.
    /// </summary>
    private static void ReportProgress(
        int completed,
        int total,
        Action<int, string>? progressCallback)
    {
        if (total <= 0)
        {
            progressCallback?.Invoke(94, "DNS diagnostics completed");
            return;
        }

        int progress = 85 + (int)Math.Round(
            (double)completed / total * 9d);

        progressCallback?.Invoke(
            Math.Clamp(progress, 85, 94),
            $"DNS diagnostics {completed}/{total}");
    }

    private sealed class ResolverDefinition
    {
        public ResolverDefinition(string name, string address)
        {
            Name = name;
            Address = address;
        }

        public string Name { get; }

        public string Address { get; }
    }
}
