/*
 * Polls a SQL endpoint's TCP port for a fixed span and summarises its availability. RunAsync loops
 * on a stopwatch and calls CheckAsync once per pass, reporting each check and a progress figure
 * through optional callbacks. The totals, availability and connect times are computed only after
 * the loop ends. CheckAsync times the DNS lookup and the TCP connect separately and records every
 * failure. The one exception is cancellation by the caller, which propagates out of RunAsync.
 */
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace VelnoNix.Diagnostics
{
    public class SqlMonitoringResult
    {
        public string Host { get; set; } = "";

        public int Port { get; set; }

        public int TotalChecks { get; set; }

        public int SuccessfulChecks { get; set; }

        public int FailedChecks { get; set; }

        public double AvailabilityPercent { get; set; }

        /// <summary>
        /// Over successful checks only.
        /// </summary>
        public double AverageConnectTimeMs { get; set; }

        public long MaximumConnectTimeMs { get; set; }

        public List<SqlPortResult> Checks { get; set; } = new();
    }

    public class SqlMonitoringService
    {
        /// <summary>
        /// Checks the endpoint once per interval until the duration elapses, timed like
        /// PingMonitoringService. Failures are recorded as failed checks, and only cancellation
        /// escapes.
        /// </summary>
        public async Task<SqlMonitoringResult> RunAsync(
            string host,
            int port,
            int totalDurationSeconds,
            int intervalSeconds,
            int connectTimeoutMs = 3000,
            Action<SqlPortResult, int, int>? checkCallback = null,
            Action<int, string>? progressCallback = null,
            CancellationToken cancellationToken = default)
        {
            var result = new SqlMonitoringResult
            {
                Host = host,
                Port = port
            };

            // Clamping to one second stops a zero or negative duration from skipping the loop and
            // a zero interval from spinning it. estimatedChecks only labels the callbacks: 10 s at
            // 3 s gives ceil(3.33) = 4.
            int safeDuration = Math.Max(1, totalDurationSeconds);
            int safeInterval = Math.Max(1, intervalSeconds);
            int estimatedChecks = Math.Max(1, (int)Math.Ceiling(safeDuration / (double)safeInterval));

            var monitorStopwatch = Stopwatch.StartNew();

            while (monitorStopwatch.Elapsed.TotalSeconds < safeDuration)
            {
                // Throws rather than breaking, so a stopped run yields no partial result.
                cancellationToken.ThrowIfCancellationRequested();

                var check = await CheckAsync(host, port, connectTimeoutMs, cancellationToken);

                result.Checks.Add(check);
                result.TotalChecks++;

                if (check.Success)
                {
                    result.SuccessfulChecks++;
                }
                else
                {
                    result.FailedChecks++;
                }

                checkCallback?.Invoke(check, result.TotalChecks, estimatedChecks);

                // Capped at 99 so only the completion call reports 100; 4.6 s into a 10 s span
                // gives 46.
                int progress = Math.Min(
                    99,
                    (int)Math.Round(monitorStopwatch.Elapsed.TotalSeconds / safeDuration * 100.0));

                progressCallback?.Invoke(
                    progress,
                    $"SQL monitoring {result.TotalChecks}/{estimatedChecks}");

                double remainingSeconds = safeDuration - monitorStopwatch.Elapsed.TotalSeconds;

                if (remainingSeconds <= 0)
                {
                    break;
                }

                // The wait starts after the check, so passes are spaced by check time plus
                // interval. Near the end it shrinks to the whole seconds left, never below one: an
                // interval of 5 with 2.3 s left waits 3 s.
                await Task.Delay(
                    TimeSpan.FromSeconds(Math.Min(safeInterval, Math.Max(1, (int)Math.Ceiling(remainingSeconds)))),
                    cancellationToken);
            }

            monitorStopwatch.Stop();

            // Three successes in four checks give 75.
            result.AvailabilityPercent = result.TotalChecks > 0
                ? result.SuccessfulChecks / (double)result.TotalChecks * 100.0
                : 0;

            var successfulChecks = result.Checks
                .Where(check => check.Success)
                .ToList();

            if (successfulChecks.Count > 0)
            {
                // Failed checks keep TcpConnectTimeMs at 0, so only successes are averaged; with
                // none, both values stay 0.
                result.AverageConnectTimeMs = successfulChecks.Average(check => check.TcpConnectTimeMs);
                result.MaximumConnectTimeMs = successfulChecks.Max(check => check.TcpConnectTimeMs);
            }

            progressCallback?.Invoke(100, "SQL monitoring completed");
            return result;
        }

        /// <summary>
        /// Resolves the host, then opens a TCP connection to its first IPv4 address (or its first
        /// address) within connectTimeoutMs.
        /// </summary>
        private static async Task<SqlPortResult> CheckAsync(
            string host,
            int port,
            int connectTimeoutMs,
            CancellationToken cancellationToken)
        {
            var check = new SqlPortResult
            {
                Host = host,
                Port = port
            };

            var stopwatch = Stopwatch.StartNew();

            try
            {
                IPAddress[] addresses = await Dns.GetHostAddressesAsync(host, cancellationToken);
                // Taken before the stopwatch restarts, so TcpConnectTimeMs below excludes the
                // lookup.
                check.DnsResolutionTimeMs = stopwatch.ElapsedMilliseconds;

                if (addresses.Length == 0)
                {
                    check.Error = "DNS resolution returned no addresses.";
                    return check;
                }

                // IPv4 is preferred when both families resolve, and the client below is built for
                // the chosen family.
                IPAddress address = addresses.FirstOrDefault(
                    item => item.AddressFamily == AddressFamily.InterNetwork) ?? addresses[0];
                check.ResolvedIp = address.ToString();

                // The timeout applies only to the connect; the lookup above follows just the
                // caller's token.
                using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeoutSource.CancelAfter(connectTimeoutMs);

                using var client = new TcpClient(address.AddressFamily);
                stopwatch.Restart();
                await client.ConnectAsync(address, port, timeoutSource.Token);
                check.TcpConnectTimeMs = stopwatch.ElapsedMilliseconds;
                check.Success = true;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The caller's token is unset here, so the cancellation came from the connect
                // timeout.
                check.Error = $"TCP connection timed out after {connectTimeoutMs} ms.";
            }
            catch (OperationCanceledException)
            {
                // A stop by the caller is rethrown so RunAsync ends instead of counting a failed
                // check.
                throw;
            }
            catch (Exception ex)
            {
                // Other errors, such as an unknown name or a refused connection, are kept as text
                // with Success left false.
                check.Error = ex.Message;
            }

            return check;
        }
    }
}
