/*
 * Pings a host at a fixed interval over a wall-clock span timed by a stopwatch, keeping each reply
 * as a sample in a PingMonitoringResult. While it runs it counts successes and failures and tracks
 * outages as runs of failed checks. After the loop it works out packet loss, average, minimum and
 * maximum round-trip time and jitter from the successful samples. Optional callbacks report each
 * sample with its position against an estimated total, plus overall progress.
 */
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;

namespace VelnoNix.Diagnostics
{
    public class PingMonitoringResult
    {
        public string Host { get; set; } = "";

        public int TotalChecks { get; set; }

        public int SuccessfulChecks { get; set; }

        public int FailedChecks { get; set; }

        public double PacketLossPercent { get; set; }

        public double AveragePingMs { get; set; }

        public long MinimumPingMs { get; set; }

        public long MaximumPingMs { get; set; }

        /// <summary>
        /// Filled as the gap between the highest and lowest successful round-trip time, not as an
        /// average of differences.
        /// </summary>
        public double JitterMs { get; set; }

        /// <summary>
        /// Longest continuous period with no ping response.
        /// </summary>
        public long LongestOutageMs { get; set; }

        public List<PingMonitorSample> Samples { get; set; } = new();
    }

    public class PingMonitoringService
    {
        public async Task<PingMonitoringResult> RunAsync(
            string host,
            int totalDurationSeconds,
            int intervalSeconds,
            int timeoutMs = 1000,
            Action<PingMonitorSample, int, int>? sampleCallback = null,
            Action<int, string>? progressCallback = null,
            CancellationToken cancellationToken = default)
        {
            var result = new PingMonitoringResult
            {
                Host = host
            };

            // Durations and intervals below 1 are raised to 1, so the loop always runs and the
            // division below never divides by zero; e.g. 10 seconds at 3-second intervals
            // estimates 4 checks.
            int safeDuration = Math.Max(1, totalDurationSeconds);
            int safeInterval = Math.Max(1, intervalSeconds);
            // The estimate is used only in callback text; the real count can differ because each
            // ping and delay takes its own time.
            int estimatedChecks = Math.Max(1, (int)Math.Ceiling(safeDuration / (double)safeInterval));

            var monitorStopwatch = Stopwatch.StartNew();
            DateTime? outageStartedAt = null;

            while (monitorStopwatch.Elapsed.TotalSeconds < safeDuration)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var sample = new PingMonitorSample
                {
                    Timestamp = DateTime.Now
                };

                try
                {
                    // A new Ping is created and disposed for each check.
                    using var ping = new Ping();
                    var reply = await ping.SendPingAsync(host, timeoutMs);

                    sample.Success = reply.Status == IPStatus.Success;
                    sample.Status = reply.Status.ToString();
                    // Round-trip time is kept only for successful replies; failed ones store 0 and
                    // are left out of the statistics at the end.
                    sample.RoundtripTimeMs = sample.Success ? reply.RoundtripTime : 0;
                }
                catch (Exception ex)
                {
                    sample.Success = false;
                    sample.Status = ex.Message;
                    sample.RoundtripTimeMs = 0;
                }

                result.Samples.Add(sample);
                result.TotalChecks++;

                if (sample.Success)
                {
                    result.SuccessfulChecks++;

                    if (outageStartedAt.HasValue)
                    {
                        // An outage runs from the first failed sample to the first success after
                        // it: failures at 10 s and 15 s followed by a success at 20 s give 10000
                        // ms.
                        long outageMs = (long)(sample.Timestamp - outageStartedAt.Value).TotalMilliseconds;
                        if (outageMs > result.LongestOutageMs)
                        {
                            result.LongestOutageMs = outageMs;
                        }

                        outageStartedAt = null;
                    }
                }
                else
                {
                    result.FailedChecks++;
                    // ??= keeps the time of the first failure across consecutive failed checks.
                    outageStartedAt ??= sample.Timestamp;
                }

                sampleCallback?.Invoke(sample, result.TotalChecks, estimatedChecks);

                int progress = Math.Min(
                    99,
                    (int)Math.Round(monitorStopwatch.Elapsed.TotalSeconds / safeDuration * 100.0));

                progressCallback?.Invoke(
                    progress,
                    $"Ping monitoring {result.TotalChecks}/{estimatedChecks}");

                double remainingSeconds = safeDuration - monitorStopwatch.Elapsed.TotalSeconds;

                if (remainingSeconds <= 0)
                {
                    break;
                }

                // The wait is the interval, cut to the remaining time rounded up but never below
                // one second: interval 5 with 2.3 seconds left waits 3. Cancellation during the
                // wait throws out of the method.
                await Task.Delay(
                    TimeSpan.FromSeconds(Math.Min(safeInterval, Math.Max(1, (int)Math.Ceiling(remainingSeconds)))),
                    cancellationToken);
            }

            monitorStopwatch.Stop();

            // An outage still running when monitoring ends is measured up to now.
            if (outageStartedAt.HasValue)
            {
                long outageMs =
                    (long)(DateTime.Now - outageStartedAt.Value).TotalMilliseconds;

                if (outageMs > result.LongestOutageMs)
                {
                    result.LongestOutageMs = outageMs;
                }
            }

            // For example 3 failed checks out of 12 give 25 percent.
            result.PacketLossPercent = result.TotalChecks > 0
                ? result.FailedChecks / (double)result.TotalChecks * 100.0
                : 0;

            var successfulSamples = result.Samples
                .Where(sample => sample.Success)
                .ToList();

            if (successfulSamples.Count > 0)
            {
                result.AveragePingMs = successfulSamples.Average(sample => sample.RoundtripTimeMs);
                result.MinimumPingMs = successfulSamples.Min(sample => sample.RoundtripTimeMs);
                result.MaximumPingMs = successfulSamples.Max(sample => sample.RoundtripTimeMs);
                result.JitterMs = result.MaximumPingMs - result.MinimumPingMs;
            }

            progressCallback?.Invoke(100, "Ping monitoring completed");
            return result;
        }
    }
}
