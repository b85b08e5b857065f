/*
 * Runs the iperf3 executable from the Tools folder under the application directory as a client
 * against a server, and turns its console output into per-second throughput samples and an average
 * speed in Mbps. RunAsync checks the executable and host, builds the command line, starts the
 * process and reads standard output line by line. Each line is stored, logged and passed to
 * ParseLine, which picks out interval and summary rows and converts their units through
 * ConvertToMbps. Results come back in the returned IperfResult and live through the optional
 * callbacks. Cancellation kills the process tree and rethrows; other errors become a failed
 * result.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace VelnoNix.Diagnostics
{
    public class IperfService
    {
        /// <summary>
        /// Matches per-stream rows such as "[  5]   0.00-1.00 sec  112 MBytes  940 Mbits/sec" and
        /// "[SUM]" rows, capturing the interval start and end seconds, the speed number and its
        /// unit; the transferred amount is matched but not captured.
        /// </summary>
        private static readonly Regex IperfLineRegex = new(
            @"\[\s*(?:\d+|SUM)\]\s+(?<start>\d+(?:\.\d+)?)\-(?<end>\d+(?:\.\d+)?)\s+sec\s+[\d.]+\s+[KMG]?Bytes\s+(?<speed>[\d.]+)\s+(?<unit>[KMG]?bits/sec)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public async Task<IperfResult> RunAsync(
            string server,
            int port,
            int durationSeconds,
            int parallelStreams,
            bool reverse,
            Action<string>? logCallback = null,
            Action<int, string>? progressCallback = null,
            Action<IperfSample>? sampleCallback = null,
            CancellationToken cancellationToken = default)
        {
            // With -R iperf3 makes the server send and the client receive, so reverse mode is
            // labelled Download.
            var result = new IperfResult
            {
                Server = server,
                Port = port,
                DurationSeconds = durationSeconds,
                TestType = reverse ? "Download" : "Upload"
            };

            string iperfPath = Path.Combine(AppContext.BaseDirectory, "Tools", "iperf3.exe");
            if (!File.Exists(iperfPath))
            {
                result.Success = false;
                result.ErrorMessage = $"iperf3.exe was not found: {iperfPath}";
                logCallback?.Invoke(result.ErrorMessage);
                return result;
            }

            // CheckHostName returns Unknown for anything that is not a well-formed DNS name, IPv4
            // or IPv6 address, so such input ends the call before any process starts.
            if (Uri.CheckHostName(server) == UriHostNameType.Unknown)
            {
                result.Success = false;
                result.ErrorMessage = $"Invalid server address: {server}";
                logCallback?.Invoke(result.ErrorMessage);
                return result;
            }

            // --forceflush makes iperf3 flush after every report line, so rows arrive while the
            // test runs and samples and progress can be shown live instead of all at exit.
            string arguments =
                $"-c {server} " +
                $"-p {port} " +
                $"-t {durationSeconds} " +
                $"-P {parallelStreams} " +
                $"--forceflush";

            if (reverse)
            {
                arguments += " -R";
            }

            var startInfo = new ProcessStartInfo
            {
                FileName = iperfPath,
                Arguments = arguments,
                WorkingDirectory = Path.GetDirectoryName(iperfPath)!,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            using var process = new Process
            {
                StartInfo = startInfo,
                EnableRaisingEvents = true
            };

            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                logCallback?.Invoke($"Starting iPerf3 {result.TestType.ToLowerInvariant()} test...");
                logCallback?.Invoke($"Server: {server}:{port}");
                logCallback?.Invoke($"Duration: {durationSeconds} seconds");
                progressCallback?.Invoke(0, $"Starting {result.TestType} test...");

                if (!process.Start())
                {
                    result.Success = false;
                    result.ErrorMessage = "Unable to start iperf3.exe.";
                    return result;
                }

                // ReadLineAsync below does not take the token, so this registration kills the
                // whole process tree on cancellation; that closes stdout, the read returns null,
                // and WaitForExitAsync then throws OperationCanceledException.
                using var cancellationRegistration = cancellationToken.Register(() =>
                {
                    try
                    {
                        if (!process.HasExited)
                        {
                            process.Kill(true);
                        }
                    }
                    catch
                    {
                    }
                });

                // Stderr is drained at the same time as stdout so that a full error pipe cannot
                // block the child while this loop waits for output lines.
                var errorTask = process.StandardError.ReadToEndAsync();

                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    string? line = await process.StandardOutput.ReadLineAsync();
                    if (line == null)
                    {
                        break;
                    }

                    result.RawOutput.Add(line);
                    logCallback?.Invoke(line);
                    ParseLine(line, result, durationSeconds, parallelStreams, progressCallback, sampleCallback);
                }

                await process.WaitForExitAsync(cancellationToken);

                string error = await errorTask;
                cancellationToken.ThrowIfCancellationRequested();

                result.ExitCode = process.ExitCode;

                if (!string.IsNullOrWhiteSpace(error))
                {
                    result.RawOutput.Add(error);
                    logCallback?.Invoke(error.Trim());
                }

                // Both conditions are needed: an exit code of 0 with no summary row leaves the
                // average unset, and that still counts as a failure.
                result.Success = process.ExitCode == 0 && result.AverageMbps > 0;

                if (!result.Success)
                {
                    // Stderr text, when present, is the more useful message; the exit code is the
                    // fallback.
                    result.ErrorMessage = !string.IsNullOrWhiteSpace(error)
                        ? error.Trim()
                        : $"iPerf3 finished with exit code {process.ExitCode}.";
                }

                progressCallback?.Invoke(
                    100,
                    result.Success
                        ? $"{result.TestType} completed: {result.AverageMbps:F1} Mbps"
                        : $"{result.TestType} test failed");
            }
            catch (OperationCanceledException)
            {
                // The kill is repeated here because cancellation can also be thrown before the
                // process starts or before the registration exists; on a process that never
                // started, HasExited throws and the empty catch absorbs it.
                try
                {
                    if (!process.HasExited)
                    {
                        process.Kill(true);
                    }
                }
                catch
                {
                }

                logCallback?.Invoke($"iPerf3 {result.TestType.ToLowerInvariant()} test cancelled.");
                // Rethrowing lets the caller see a cancellation rather than a failed result.
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception is turned into a failed result and is not passed up to the
                // caller.
                result.Success = false;
                result.ErrorMessage = ex.Message;
                logCallback?.Invoke($"iPerf3 error: {ex.Message}");
                progressCallback?.Invoke(100, $"{result.TestType} test failed");
            }

            return result;
        }

        private static void ParseLine(
            string line,
            IperfResult result,
            int durationSeconds,
            int parallelStreams,
            Action<int, string>? progressCallback,
            Action<IperfSample>? sampleCallback)
        {
            // Lines that do not match the pattern, such as headers and connection details, are
            // stored and logged by the caller but add nothing to the result.
            var match = IperfLineRegex.Match(line);
            if (!match.Success)
            {
                return;
            }

            bool isSum = line.Contains("[SUM]", StringComparison.OrdinalIgnoreCase);

            // For multi-stream tests, prefer [SUM] rows and never record individual
            // stream rows as second-by-second samples. Otherwise 5 streams create
            // several points every second and the graph looks incorrect.
            if (parallelStreams > 1 && !isSum)
            {
                return;
            }

            double start = ParseDouble(match.Groups["start"].Value);
            double end = ParseDouble(match.Groups["end"].Value);
            double speed = ParseDouble(match.Groups["speed"].Value);
            string unit = match.Groups["unit"].Value;
            double mbps = ConvertToMbps(speed, unit);

            // Sender and receiver tags appear only on the final summary rows, so both kinds return
            // before the interval handling below.
            bool sender = line.Contains("sender", StringComparison.OrdinalIgnoreCase);

            // Final receiver rows give the receiver-side average.
            if (line.Contains("receiver", StringComparison.OrdinalIgnoreCase))
            {
                // A receiver row always overwrites the average, so it wins over a sender row
                // whichever comes first.
                result.AverageMbps = mbps;
                return;
            }

            // Keep final sender rows as average fallback, but do not convert them into a graph point.
            if (sender)
            {
                // The sender value is used only while nothing positive has been stored, so it
                // never replaces a receiver value.
                if (result.AverageMbps <= 0)
                {
                    result.AverageMbps = mbps;
                }
                return;
            }

            // Only interval rows are second samples.
            // Example row: [SUM] 12.00-13.00 sec ... MBytes ... Mbits/sec
            // The span must be close to 1 second.
            double intervalLength = end - start;
            // Rows covering more than 1.5 seconds are skipped, for example a 0.00-10.00 row gives
            // a span of 10.
            if (intervalLength > 1.5)
            {
                return;
            }

            // The sample is keyed to the end of its interval rounded up: "12.00-13.00" becomes
            // second 13, "0.00-1.00" second 1, and an end of 0 is raised to 1.
            int second = Math.Max(1, (int)Math.Ceiling(end));
            var sample = new IperfSample
            {
                Second = second,
                Mbps = mbps,
                RawLine = line
            };

            result.Samples.Add(sample);
            sampleCallback?.Invoke(sample);

            // Progress is the share of the planned duration reached, e.g. second 5 of 10 gives 50;
            // it is capped at 99 so that only RunAsync reports 100 on completion.
            int progress = Math.Min(99, (int)Math.Round(second / (double)durationSeconds * 100.0));
            progressCallback?.Invoke(progress, $"{result.TestType}: {second}/{durationSeconds} sec — {mbps:F1} Mbps");
        }

        private static double ParseDouble(string value)
        {
            // Invariant culture makes the dot in values like "940.5" parse as a decimal point
            // under any system locale.
            return double.Parse(value, CultureInfo.InvariantCulture);
        }

        private static double ConvertToMbps(double value, string unit)
        {
            // Units are decimal multiples of 1000 compared without regard to case, so 0.94
            // Gbits/sec becomes 940; a unit not listed passes through unchanged.
            return unit.ToUpperInvariant() switch
            {
                "GBITS/SEC" => value * 1000,
                "MBITS/SEC" => value,
                "KBITS/SEC" => value / 1000,
                "BITS/SEC" => value / 1_000_000,
                _ => value
            };
        }
    }
}
