/*
 * Runs one network diagnostics session for a test profile and fills in a DiagnosticsRunResult as
 * it goes. RunAsync collects system information, then runs ping monitoring concurrently with the
 * optional internet quality, SQL endpoint and periodic iPerf tasks. After those finish it runs one
 * iPerf upload/download pair when periodic iPerf is off, then DNS checks and an optional
 * traceroute. Ping and SQL samples feed the shared incident manager through rules with separate
 * trigger and recovery levels. Progress uses one 0–100 scale, and cancellation returns the partial
 * result with WasCancelled set instead of throwing.
 */
using System.Collections.Generic;
using VelnoNix.Diagnostics;

namespace VelnoNix.Engine;

public class DiagnosticsEngine
{
    /// <summary>
    /// Settings read on every run: iPerf server and port, SQL endpoint, DNS resolvers and internet
    /// targets.
    /// </summary>
    private readonly Configuration _config;
    /// <summary>
    /// Incident state lives as long as the engine. RunAsync clears it at the start of each run and
    /// copies its incidents into the result on every exit path.
    /// </summary>
    private readonly IncidentManager _incidentManager = new();

    public DiagnosticsEngine(Configuration config)
    {
        _config = config;
    }

    public async Task<DiagnosticsRunResult> RunAsync(
        TestProfile profile,
        Action<string>? logCallback = null,
        Action<int, string>? progressCallback = null,
        Action<InternetTargetResult>? internetResultCallback = null,
        Action<PingMonitorSample>? pingSampleCallback = null,
        Action<PingMonitoringResult>? pingMonitoringResultCallback = null,
        Action<SqlPortResult>? sqlResultCallback = null,
        Action<SqlMonitoringResult>? sqlMonitoringResultCallback = null,
        Action<Incident>? incidentCallback = null,
        Action<IperfSample>? uploadSampleCallback = null,
        Action<IperfSample>? downloadSampleCallback = null,
        Action<IperfResult>? uploadResultCallback = null,
        Action<IperfResult>? downloadResultCallback = null,
        CancellationToken cancellationToken = default)
    {
        // Clearing first keeps incidents from an earlier run on this engine out of the new result
        // and its summary.
        _incidentManager.Clear();

        var runResult = new DiagnosticsRunResult
        {
            ProfileName = profile.Name,
            StartedAt = DateTime.Now,

            SqlTestEnabled = profile.RunSqlPortTest,
            SqlHost = _config.Sql.Server,
            SqlPort = _config.Sql.Port
        };

        // Declared outside the try so the cancellation handler can reach the monitoring tasks. It
        // stays null if cancellation arrives before they are started.
        Task? runningTasks = null;

        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // System information is best effort: if collection fails, the warning is logged
                // and the run continues without assigning SystemInfo.
                var systemInfoService = new SystemInfoService();
                runResult.SystemInfo = systemInfoService.Collect();
                LogSystemInfo(runResult.SystemInfo, logCallback);
            }
            catch (Exception ex)
            {
                logCallback?.Invoke("System information warning: " + ex.Message);
                logCallback?.Invoke("");
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Periodic iPerf needs a positive interval. With RunIperf on and an interval of zero
            // or less, a single iPerf pair runs after monitoring instead.
            bool usePeriodicIperf =
                profile.RunIperf &&
                profile.IperfIntervalSeconds > 0;

            logCallback?.Invoke("Starting diagnostics profile: " + profile.Name);
            logCallback?.Invoke($"Monitoring duration: {profile.TotalDurationSeconds} seconds");

            if (usePeriodicIperf)
            {
                // Logged up front so the plan is visible. RunPeriodicIperfAsync recomputes the
                // same count and may still stop early when the window is closing.
                int plannedRuns = CalculatePlannedIperfRuns(
                    profile.TotalDurationSeconds,
                    profile.IperfIntervalSeconds);

                logCallback?.Invoke(
                    $"Periodic iPerf: {plannedRuns} planned runs, " +
                    $"every {profile.IperfIntervalSeconds} seconds.");
            }

            logCallback?.Invoke("");

            // Every task added below starts at once and runs concurrently, each writing its own
            // part of runResult. Ping monitoring is always added, so the list is never empty.
            var runningDiagnostics = new List<Task>();

            if (profile.RunInternetQuality)
            {
                runningDiagnostics.Add(
                    RunInternetQualityAsync(
                        runResult,
                        logCallback,
                        internetResultCallback,
                        cancellationToken));
            }

            runningDiagnostics.Add(
                RunPingMonitoringAsync(
                    runResult,
                    profile,
                    logCallback,
                    progressCallback,
                    pingSampleCallback,
                    pingMonitoringResultCallback,
                    incidentCallback,
                    cancellationToken));

            if (profile.RunSqlPortTest)
            {
                runningDiagnostics.Add(
                    RunSqlMonitoringAsync(
                        runResult,
                        profile,
                        logCallback,
                        progressCallback,
                        sqlResultCallback,
                        sqlMonitoringResultCallback,
                        incidentCallback,
                        cancellationToken));
            }

            if (usePeriodicIperf)
            {
                runningDiagnostics.Add(
                    RunPeriodicIperfAsync(
                        runResult,
                        profile,
                        logCallback,
                        uploadSampleCallback,
                        downloadSampleCallback,
                        uploadResultCallback,
                        downloadResultCallback,
                        cancellationToken));
            }

            // Periodic iPerf runs, when enabled, also work during this step but log their own step
            // labels.
            logCallback?.Invoke(
                profile.RunSqlPortTest
                    ? "STEP 1/3 - Live ping and SQL monitoring"
                    : "STEP 1/3 - Live ping monitoring");

            runningTasks = Task.WhenAll(runningDiagnostics);

            // WaitAsync stops waiting as soon as the token is cancelled, even while monitors are
            // still running. Those tasks carry on and are dealt with by ObserveBackgroundTask in
            // the cancellation path.
            await runningTasks.WaitAsync(cancellationToken);

            // Catches a cancellation that lands just as every task finishes, when WaitAsync has
            // already completed normally.
            cancellationToken.ThrowIfCancellationRequested();

            progressCallback?.Invoke(60, "Monitoring phase completed");
            logCallback?.Invoke("");

            // The single pair maps its progress into 60–85 of the main bar. Periodic runs already
            // happened alongside monitoring, so only their recorded count is logged here.
            if (profile.RunIperf && !usePeriodicIperf)
            {
                await RunIperfPairAsync(
                    runResult,
                    profile,
                    sequenceNumber: 1,
                    plannedRunCount: 1,
                    mapToMainProgress: true,
                    logCallback,
                    progressCallback,
                    uploadSampleCallback,
                    downloadSampleCallback,
                    uploadResultCallback,
                    downloadResultCallback,
                    cancellationToken);
            }
            else if (usePeriodicIperf)
            {
                logCallback?.Invoke(
                    $"Periodic iPerf completed: " +
                    $"{runResult.IperfRuns.Count} runs recorded.");

                logCallback?.Invoke("");
            }

            cancellationToken.ThrowIfCancellationRequested();

            progressCallback?.Invoke(85, "Starting DNS diagnostics");

            // The SQL server is resolved when the SQL test is on, but it is not in the
            // known-healthy list, which holds only the iPerf server and the fixed public host.
            var hostsToResolve = new List<string>
            {
                _config.Iperf.Server,
                "www.microsoft.com"
            };

            if (profile.RunSqlPortTest)
            {
                hostsToResolve.Add(_config.Sql.Server);
            }

            var knownHealthyHosts = new List<string>
            {
                _config.Iperf.Server,
                "www.microsoft.com"
            };

            var dnsRunner = new DnsRunner();
            // Resolver name/address pairs come from configuration. The DNS runner receives the
            // main progress callback without any band mapping.
            var dnsResults = await dnsRunner.RunAsync(
                hostsToResolve,
                knownHealthyHosts,
                _config.DnsResolvers.Select(resolver => (resolver.Name, resolver.Address)),
                logCallback,
                progressCallback,
                cancellationToken);

            runResult.DnsResults.AddRange(dnsResults);

            cancellationToken.ThrowIfCancellationRequested();

            // Traceroute targets the iPerf server, the same host ping monitoring watches.
            if (profile.RunTraceroute)
            {
                progressCallback?.Invoke(95, "Starting traceroute");

                var tracerouteRunner = new TracerouteRunner();

                runResult.TracerouteResult =
                    await tracerouteRunner.RunAsync(
                        _config.Iperf.Server,
                        logCallback,
                        progressCallback,
                        cancellationToken);

                cancellationToken.ThrowIfCancellationRequested();
            }

            // Incidents are copied before the summary is logged and before FinishedAt is set. Both
            // catch blocks repeat the copy, so failed or cancelled runs still carry their
            // incidents.
            AddIncidentsToResult(runResult);
            LogIncidentSummary(logCallback);

            runResult.FinishedAt = DateTime.Now;

            progressCallback?.Invoke(100, "All diagnostics completed");

            logCallback?.Invoke("");
            logCallback?.Invoke("Diagnostics engine completed.");

            return runResult;
        }
        catch (OperationCanceledException)
        {
            // Set under the iPerf list's lock, so a periodic run that ends after the return is
            // not added to the returned result.
            lock (runResult.IperfRuns)
            {
                runResult.WasCancelled = true;
            }

            // Any OperationCanceledException ends here, including the TaskCanceledException from
            // Task.Delay and WaitAsync and DiagnosticsCancelledException, which derives from it.
            // The partial result is returned rather than rethrown.
            runResult.FinishedAt = DateTime.Now;

            AddIncidentsToResult(runResult);
            // Monitors still running when WaitAsync gave up may fault later. Observing them stops
            // such a fault from surfacing as an unobserved task exception.
            ObserveBackgroundTask(runningTasks);

            return runResult;
        }
        catch
        {
            // Any other failure still stamps the finish time and incidents onto runResult before
            // rethrowing, but the result object is not returned to the caller in this case.
            runResult.FinishedAt = DateTime.Now;
            AddIncidentsToResult(runResult);

            throw;
        }
    }

    /// <summary>
    /// Runs the internet quality test once over every configured target. Each result is appended to
    /// runResult.InternetResults and reported through resultCallback.
    /// </summary>
    private async Task RunInternetQualityAsync(
        DiagnosticsRunResult runResult,
        Action<string>? logCallback,
        Action<InternetTargetResult>? resultCallback,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        logCallback?.Invoke("Starting Internet Quality Test...");

        var internetService = new InternetQualityService();

        // The service is not given the token, so cancellation cannot stop it part-way. The log
        // wrapper only silences its messages once cancellation is requested, and the check after
        // the await discards the results.
        var internetResults =
            await internetService.RunAsync(
                _config.InternetTargets.Select(target => (target.Name, target.Host)).ToList(),
                message =>
                {
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        logCallback?.Invoke(message);
                    }
                });

        cancellationToken.ThrowIfCancellationRequested();

        logCallback?.Invoke("");
        logCallback?.Invoke("Internet Quality summary:");

        foreach (var result in internetResults)
        {
            // Checking per result stops further results from reaching the caller once cancellation
            // is requested.
            cancellationToken.ThrowIfCancellationRequested();

            runResult.InternetResults.Add(result);
            resultCallback?.Invoke(result);

            // Fixed-width columns of 12, 18 and 7 characters keep the summary rows aligned.
            logCallback?.Invoke(
                $"{result.Name,-12} {result.Host,-18} {result.StatusText,-7} " +
                $"Avg: {result.AveragePing:F1} ms  " +
                $"Loss: {result.PacketLoss:F0}%  " +
                $"Jitter: {result.Jitter:F1} ms");
        }

        logCallback?.Invoke("");
    }

    /// <summary>
    /// Pings the iPerf server for TotalDurationSeconds at the profile's interval with a 1000 ms
    /// timeout. Each sample becomes a callback, a log line and incident updates, and the aggregated
    /// result is then stored on runResult.
    /// </summary>
    private async Task RunPingMonitoringAsync(
        DiagnosticsRunResult runResult,
        TestProfile profile,
        Action<string>? logCallback,
        Action<int, string>? progressCallback,
        Action<PingMonitorSample>? sampleCallback,
        Action<PingMonitoringResult>? resultCallback,
        Action<Incident>? incidentCallback,
        CancellationToken cancellationToken)
    {
        string host = _config.Iperf.Server;

        logCallback?.Invoke("Starting continuous ping monitoring: " + host);
        logCallback?.Invoke($"Ping interval: {profile.PingIntervalSeconds} seconds");

        var monitoringService = new PingMonitoringService();

        var monitoringResult = await monitoringService.RunAsync(
            host,
            profile.TotalDurationSeconds,
            profile.PingIntervalSeconds,
            timeoutMs: 1000,
            sampleCallback: (sample, currentCheck, totalChecks) =>
            {
                // Samples arriving after cancellation are dropped, so nothing is reported or
                // turned into incidents once RunAsync may already have returned.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                sampleCallback?.Invoke(sample);
                HandlePingIncident(sample, incidentCallback);

                if (sample.Success)
                {
                    logCallback?.Invoke(
                        $"PING {currentCheck}/{totalChecks} OK - " +
                        $"{sample.RoundtripTimeMs} ms");
                }
                else
                {
                    logCallback?.Invoke(
                        $"PING {currentCheck}/{totalChecks} LOST - " +
                        $"{sample.Status}");
                }
            },
            progressCallback: (progress, text) =>
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                // Ping progress fills 0–60 of the main bar, so 50 becomes 30. SQL monitoring maps
                // into the same band while both run.
                int mapped = MapProgress(progress, 0, 60);
                progressCallback?.Invoke(mapped, text);
            },
            cancellationToken: cancellationToken);

        // Throws rather than storing a result gathered after cancellation.
        cancellationToken.ThrowIfCancellationRequested();

        runResult.PingMonitoring = monitoringResult;
        resultCallback?.Invoke(monitoringResult);

        logCallback?.Invoke("");
        logCallback?.Invoke("Ping monitoring summary:");
        logCallback?.Invoke("Host: " + monitoringResult.Host);
        logCallback?.Invoke($"Total checks: {monitoringResult.TotalChecks}");
        logCallback?.Invoke($"Successful: {monitoringResult.SuccessfulChecks}");
        logCallback?.Invoke($"Failed: {monitoringResult.FailedChecks}");
        logCallback?.Invoke($"Packet loss: {monitoringResult.PacketLossPercent:F2}%");
        logCallback?.Invoke($"Average ping: {monitoringResult.AveragePingMs:F1} ms");
        logCallback?.Invoke($"Minimum ping: {monitoringResult.MinimumPingMs} ms");
        logCallback?.Invoke($"Maximum ping: {monitoringResult.MaximumPingMs} ms");
        logCallback?.Invoke($"Jitter: {monitoringResult.JitterMs:F1} ms");
        logCallback?.Invoke($"Longest outage: {monitoringResult.LongestOutageMs} ms");
        logCallback?.Invoke("");
    }

    /// <summary>
    /// Applies two independent rules to each sample. A lost ping raises a critical ping-loss
    /// incident and any reply recovers it. A reply of 150 ms or more raises a high-latency warning
    /// that clears only below 100 ms, so a 120 ms reply neither raises nor clears it.
    /// </summary>
    private void HandlePingIncident(
        PingMonitorSample sample,
        Action<Incident>? incidentCallback)
    {
        if (!sample.Success)
        {
            var incident = _incidentManager.AddIncident(
                "ping-loss",
                IncidentSeverity.Critical,
                "Ping",
                "Ping timeout",
                sample.Status);

            incidentCallback?.Invoke(incident);
        }
        else
        {
            // A null recovery is not reported to the caller.
            var recovery = _incidentManager.RecoverIncident(
                "ping-loss",
                $"Ping restored at {sample.RoundtripTimeMs} ms.");

            if (recovery != null)
            {
                incidentCallback?.Invoke(recovery);
            }
        }

        // A lost sample skips both latency branches, so a timeout leaves the high-latency warning
        // as it was.
        if (sample.Success && sample.RoundtripTimeMs >= 150)
        {
            var incident = _incidentManager.AddIncident(
                "ping-high-latency",
                IncidentSeverity.Warning,
                "Ping",
                "High latency",
                $"Ping increased to {sample.RoundtripTimeMs} ms.",
                sample.RoundtripTimeMs,
                "ms");

            incidentCallback?.Invoke(incident);
        }
        else if (sample.Success && sample.RoundtripTimeMs < 100)
        {
            var recovery = _incidentManager.RecoverIncident(
                "ping-high-latency",
                $"Latency returned to {sample.RoundtripTimeMs} ms.");

            if (recovery != null)
            {
                incidentCallback?.Invoke(recovery);
            }
        }
    }

    /// <summary>
    /// Checks the configured SQL endpoint for TotalDurationSeconds with a 3000 ms connect timeout.
    /// Each check is reported and fed to the incident rules, and the aggregate is then stored on
    /// runResult.
    /// </summary>
    private async Task RunSqlMonitoringAsync(
        DiagnosticsRunResult runResult,
        TestProfile profile,
        Action<string>? logCallback,
        Action<int, string>? progressCallback,
        Action<SqlPortResult>? resultCallback,
        Action<SqlMonitoringResult>? monitoringResultCallback,
        Action<Incident>? incidentCallback,
        CancellationToken cancellationToken)
    {
        logCallback?.Invoke(
            $"Starting SQL endpoint monitoring: " +
            $"{_config.Sql.Server}:{_config.Sql.Port}");

        logCallback?.Invoke(
            $"SQL check interval: {profile.SqlCheckIntervalSeconds} seconds");

        var sqlMonitoringService = new SqlMonitoringService();

        var sqlMonitoringResult =
        await sqlMonitoringService.RunAsync(
            _config.Sql.Server,
            _config.Sql.Port,
            profile.TotalDurationSeconds,
            profile.SqlCheckIntervalSeconds,
            connectTimeoutMs: 3000,
            checkCallback: (check, currentCheck, totalChecks) =>
            {
                // Same rule as the ping monitor: checks finishing after cancellation are neither
                // reported nor turned into incidents.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                resultCallback?.Invoke(check);
                HandleSqlIncident(check, incidentCallback);

                if (check.Success)
                {
                    logCallback?.Invoke(
                        $"SQL {currentCheck}/{totalChecks} OK - " +
                        $"{check.ResolvedIp}:{check.Port} - " +
                        $"DNS {check.DnsResolutionTimeMs} ms - " +
                        $"TCP {check.TcpConnectTimeMs} ms");
                }
                else
                {
                    logCallback?.Invoke(
                        $"SQL {currentCheck}/{totalChecks} FAILED - " +
                        $"{check.Host}:{check.Port} - {check.Error}");
                }
            },
            progressCallback: (progress, text) =>
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                // Shares the 0–60 band with ping progress.
                int mapped = MapProgress(progress, 0, 60);
                progressCallback?.Invoke(mapped, text);
            },
            cancellationToken: cancellationToken);

        cancellationToken.ThrowIfCancellationRequested();

        runResult.SqlMonitoring = sqlMonitoringResult;
        monitoringResultCallback?.Invoke(sqlMonitoringResult);

        logCallback?.Invoke("");
        logCallback?.Invoke("SQL monitoring summary:");
        logCallback?.Invoke($"Endpoint: {sqlMonitoringResult.Host}:{sqlMonitoringResult.Port}");
        logCallback?.Invoke($"Total checks: {sqlMonitoringResult.TotalChecks}");
        logCallback?.Invoke($"Successful: {sqlMonitoringResult.SuccessfulChecks}");
        logCallback?.Invoke($"Failed: {sqlMonitoringResult.FailedChecks}");
        logCallback?.Invoke($"Availability: {sqlMonitoringResult.AvailabilityPercent:F2}%");
        logCallback?.Invoke($"Average TCP connect: {sqlMonitoringResult.AverageConnectTimeMs:F1} ms");
        logCallback?.Invoke($"Maximum TCP connect: {sqlMonitoringResult.MaximumConnectTimeMs} ms");
        logCallback?.Invoke("");
    }

    /// <summary>
    /// Uses the same two-level scheme as ping. A failed check raises critical sql-unavailable and
    /// any success recovers it. A connect time of 500 ms or more raises sql-slow-connect, which
    /// clears only below 250 ms, so a 300 ms connect leaves that state unchanged.
    /// </summary>
    private void HandleSqlIncident(
        SqlPortResult check,
        Action<Incident>? incidentCallback)
    {
        if (!check.Success)
        {
            var incident = _incidentManager.AddIncident(
                "sql-unavailable",
                IncidentSeverity.Critical,
                "SQL",
                "SQL endpoint unavailable",
                check.Error);

            incidentCallback?.Invoke(incident);
        }
        else
        {
            var recovery = _incidentManager.RecoverIncident(
                "sql-unavailable",
                $"SQL endpoint restored. TCP connect: {check.TcpConnectTimeMs} ms.");

            if (recovery != null)
            {
                incidentCallback?.Invoke(recovery);
            }
        }

        // Failed checks do not touch the slow-connect state.
        if (check.Success && check.TcpConnectTimeMs >= 500)
        {
            var incident = _incidentManager.AddIncident(
                "sql-slow-connect",
                IncidentSeverity.Warning,
                "SQL",
                "Slow SQL TCP connection",
                $"TCP connection took {check.TcpConnectTimeMs} ms.",
                check.TcpConnectTimeMs,
                "ms");

            incidentCallback?.Invoke(incident);
        }
        else if (check.Success && check.TcpConnectTimeMs < 250)
        {
            var recovery = _incidentManager.RecoverIncident(
                "sql-slow-connect",
                $"SQL TCP connection returned to {check.TcpConnectTimeMs} ms.");

            if (recovery != null)
            {
                incidentCallback?.Invoke(recovery);
            }
        }
    }

    /// <summary>
    /// Runs iPerf pairs on a fixed schedule alongside the monitors, with run n due at start + (n −
    /// 1) × interval. A 300 s duration with a 60 s interval plans five runs, at 0, 60, 120, 180 and
    /// 240 s.
    /// </summary>
    private async Task RunPeriodicIperfAsync(
        DiagnosticsRunResult runResult,
        TestProfile profile,
        Action<string>? logCallback,
        Action<IperfSample>? uploadSampleCallback,
        Action<IperfSample>? downloadSampleCallback,
        Action<IperfResult>? uploadResultCallback,
        Action<IperfResult>? downloadResultCallback,
        CancellationToken cancellationToken)
    {
        // Keeps the schedule arithmetic away from a zero interval, although RunAsync only starts
        // this method with a positive one.
        int intervalSeconds = Math.Max(profile.IperfIntervalSeconds, 1);

        int plannedRunCount =
            CalculatePlannedIperfRuns(
                profile.TotalDurationSeconds,
                intervalSeconds);

        // UtcNow keeps the schedule free of local clock shifts such as daylight saving changes.
        DateTime scheduleStartedAt = DateTime.UtcNow;
        DateTime monitoringEndsAt =
            scheduleStartedAt.AddSeconds(profile.TotalDurationSeconds);

        for (
            int sequenceNumber = 1;
            sequenceNumber <= plannedRunCount;
            sequenceNumber++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Due times come from the fixed start, not from the end of the previous run, so delays
            // do not accumulate. A run that overran makes the wait negative, and the next run
            // starts immediately.
            DateTime scheduledRunStart =
                scheduleStartedAt.AddSeconds(
                    (sequenceNumber - 1) * intervalSeconds);

            TimeSpan waitTime =
                scheduledRunStart - DateTime.UtcNow;

            if (waitTime > TimeSpan.Zero)
            {
                await Task.Delay(
                    waitTime,
                    cancellationToken);
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Upload and download each take IperfDurationSeconds, plus a 5 s margin. With 10 s
            // tests, a run needs 25 s.
            double estimatedRunNeedSeconds =
                (profile.IperfDurationSeconds * 2) + 5;

            TimeSpan remainingMonitoring =
                monitoringEndsAt - DateTime.UtcNow;

            // The first run always goes ahead, but a later run is skipped when the window cannot
            // fit it. Starting 280 s into a 300 s window leaves 20 s, under 25. The break also
            // abandons every remaining run.
            if (sequenceNumber > 1 &&
                remainingMonitoring.TotalSeconds < estimatedRunNeedSeconds)
            {
                logCallback?.Invoke(
                    $"Skipping iPerf run {sequenceNumber}/{plannedRunCount}: " +
                    $"monitoring window is ending.");

                break;
            }

            // Passing no progress callback leaves the main bar to the monitors during periodic
            // runs.
            await RunIperfPairAsync(
                runResult,
                profile,
                sequenceNumber,
                plannedRunCount,
                mapToMainProgress: false,
                logCallback,
                progressCallback: null,
                uploadSampleCallback,
                downloadSampleCallback,
                uploadResultCallback,
                downloadResultCallback,
                cancellationToken);
        }
    }

    /// <summary>
    /// Runs one upload test, then one download test, and records them together as an
    /// IperfRunResult. runResult.UploadResult and DownloadResult are overwritten by each pair, so
    /// they hold the most recent values.
    /// </summary>
    private async Task RunIperfPairAsync(
        DiagnosticsRunResult runResult,
        TestProfile profile,
        int sequenceNumber,
        int plannedRunCount,
        bool mapToMainProgress,
        Action<string>? logCallback,
        Action<int, string>? progressCallback,
        Action<IperfSample>? uploadSampleCallback,
        Action<IperfSample>? downloadSampleCallback,
        Action<IperfResult>? uploadResultCallback,
        Action<IperfResult>? downloadResultCallback,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var iperfRun = new IperfRunResult
        {
            SequenceNumber = sequenceNumber,
            PlannedRunCount = plannedRunCount,
            StartedAt = DateTime.Now
        };

        logCallback?.Invoke(
            $"iPerf scheduled run {sequenceNumber}/{plannedRunCount} started.");

        try
        {
            // Download starts only after upload returns, so the two directions of a pair never
            // overlap.
            iperfRun.UploadResult =
                await RunIperfUploadAsync(
                    profile,
                    sequenceNumber,
                    plannedRunCount,
                    mapToMainProgress,
                    logCallback,
                    progressCallback,
                    uploadSampleCallback,
                    uploadResultCallback,
                    cancellationToken);

            runResult.UploadResult = iperfRun.UploadResult;

            cancellationToken.ThrowIfCancellationRequested();

            iperfRun.DownloadResult =
                await RunIperfDownloadAsync(
                    profile,
                    sequenceNumber,
                    plannedRunCount,
                    mapToMainProgress,
                    logCallback,
                    progressCallback,
                    downloadSampleCallback,
                    downloadResultCallback,
                    cancellationToken);

            runResult.DownloadResult = iperfRun.DownloadResult;

            cancellationToken.ThrowIfCancellationRequested();
        }
        finally
        {
            // The finally block also records a pair that stopped part-way, such as an upload that
            // completed before the download was cancelled, as long as at least one direction
            // produced a result.
            iperfRun.FinishedAt = DateTime.Now;

            if (iperfRun.UploadResult != null ||
                iperfRun.DownloadResult != null)
            {
                // Locked because periodic runs add to this list while other monitors work on the
                // same result; once a cancelled run has returned nothing is added, and the Contains
                // check stops a run being added twice.
                lock (runResult.IperfRuns)
                {
                    if (!runResult.WasCancelled && !runResult.IperfRuns.Contains(iperfRun))
                    {
                        runResult.IperfRuns.Add(iperfRun);
                    }
                }
            }
        }

        // Reached only when both directions returned without an exception. A cancellation or
        // failure propagates after the finally block, and the service can still return a failed
        // result here.
        logCallback?.Invoke(
            iperfRun.Success
                ? $"iPerf run {sequenceNumber}/{plannedRunCount} completed successfully."
                : $"iPerf run {sequenceNumber}/{plannedRunCount} completed with errors.");

        logCallback?.Invoke("");
    }

    /// <summary>
    /// Runs the iPerf test with reverse off, using the configured server, port and stream count.
    /// Messages and samples are forwarded until cancellation, and the service's result is returned
    /// even when it reports failure.
    /// </summary>
    private async Task<IperfResult> RunIperfUploadAsync(
        TestProfile profile,
        int sequenceNumber,
        int plannedRunCount,
        bool mapToMainProgress,
        Action<string>? logCallback,
        Action<int, string>? progressCallback,
        Action<IperfSample>? sampleCallback,
        Action<IperfResult>? resultCallback,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        logCallback?.Invoke(
            $"STEP 2/3 - iPerf Upload Test " +
            $"(run {sequenceNumber}/{plannedRunCount})");

        Action<int, string>? iperfProgressCallback = null;

        // Progress is mapped into 60–75 only for the single post-monitoring pair: 50 becomes 60 +
        // round(7.5) = 68. Periodic runs pass no callback, so they report no progress.
        if (mapToMainProgress && progressCallback != null)
        {
            iperfProgressCallback = (progress, text) =>
            {
                int mapped = MapProgress(progress, 60, 75);
                progressCallback(mapped, text);
            };
        }

        var iperfService = new IperfService();

        var result = await iperfService.RunAsync(
            server: _config.Iperf.Server,
            port: _config.Iperf.Port,
            durationSeconds: profile.IperfDurationSeconds,
            parallelStreams: _config.Iperf.ParallelStreams,
            reverse: false,
            logCallback: message =>
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    logCallback?.Invoke(message);
                }
            },
            progressCallback: iperfProgressCallback,
            sampleCallback: sample =>
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    sampleCallback?.Invoke(sample);
                }
            },
            cancellationToken: cancellationToken);

        // A result arriving after cancellation is discarded before it reaches resultCallback.
        cancellationToken.ThrowIfCancellationRequested();

        resultCallback?.Invoke(result);

        logCallback?.Invoke(
            result.Success
                ? $"Upload completed: {result.AverageMbps:F1} Mbps"
                : "Upload failed: " + result.ErrorMessage);

        logCallback?.Invoke("");

        return result;
    }

    /// <summary>
    /// Mirrors the upload path but sets reverse, uses the 75–85 progress band and logs its own step
    /// label.
    /// </summary>
    private async Task<IperfResult> RunIperfDownloadAsync(
        TestProfile profile,
        int sequenceNumber,
        int plannedRunCount,
        bool mapToMainProgress,
        Action<string>? logCallback,
        Action<int, string>? progressCallback,
        Action<IperfSample>? sampleCallback,
        Action<IperfResult>? resultCallback,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        logCallback?.Invoke(
            $"STEP 3/3 - iPerf Download Test " +
            $"(run {sequenceNumber}/{plannedRunCount})");

        Action<int, string>? iperfProgressCallback = null;

        if (mapToMainProgress && progressCallback != null)
        {
            iperfProgressCallback = (progress, text) =>
            {
                // For example, 40 maps to 75 + round(4) = 79.
                int mapped = MapProgress(progress, 75, 85);
                progressCallback(mapped, text);
            };
        }

        var iperfService = new IperfService();

        var result = await iperfService.RunAsync(
            server: _config.Iperf.Server,
            port: _config.Iperf.Port,
            durationSeconds: profile.IperfDurationSeconds,
            parallelStreams: _config.Iperf.ParallelStreams,
            reverse: true,
            logCallback: message =>
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    logCallback?.Invoke(message);
                }
            },
            progressCallback: iperfProgressCallback,
            sampleCallback: sample =>
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    sampleCallback?.Invoke(sample);
                }
            },
            cancellationToken: cancellationToken);

        cancellationToken.ThrowIfCancellationRequested();

        resultCallback?.Invoke(result);

        logCallback?.Invoke(
            result.Success
                ? $"Download completed: {result.AverageMbps:F1} Mbps"
                : "Download failed: " + result.ErrorMessage);

        logCallback?.Invoke("");

        return result;
    }

    /// <summary>
    /// Counts the start times 0, interval, 2 × interval and so on that fall strictly before the
    /// window ends, a ceiling division. A 60 s window with a 60 s interval gives (59 / 60) + 1 = 1
    /// run, and 61 s gives 2. Non-positive inputs fall back to one run.
    /// </summary>
    private static int CalculatePlannedIperfRuns(
        int totalDurationSeconds,
        int intervalSeconds)
    {
        if (intervalSeconds <= 0 || totalDurationSeconds <= 0)
        {
            return 1;
        }

        return ((totalDurationSeconds - 1) / intervalSeconds) + 1;
    }

    /// <summary>
    /// Copies the manager's incidents into the result, skipping any already there, so a repeated
    /// call adds no duplicates.
    /// </summary>
    private void AddIncidentsToResult(DiagnosticsRunResult runResult)
    {
        foreach (var incident in _incidentManager.Incidents)
        {
            if (!runResult.Incidents.Contains(incident))
            {
                runResult.Incidents.Add(incident);
            }
        }
    }

    /// <summary>
    /// For a task still running, attaches a continuation that reads its exception if it later
    /// faults, which marks the exception observed. Null or completed tasks need nothing. The
    /// explicit default scheduler avoids inheriting the scheduler current at the call site.
    /// </summary>
    private static void ObserveBackgroundTask(Task? task)
    {
        if (task == null || task.IsCompleted)
        {
            return;
        }

        task.ContinueWith(
            completedTask =>
            {
                _ = completedTask.Exception;
            },
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted |
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Writes the collected machine details to the log. The adapter block is skipped when
    /// PrimaryNetworkAdapter is null, and empty address lists print "Not available".
    /// </summary>
    private static void LogSystemInfo(
        SystemInfoResult systemInfo,
        Action<string>? logCallback)
    {
        logCallback?.Invoke("Computer and user information:");
        logCallback?.Invoke("Test ID: " + systemInfo.TestId);

        logCallback?.Invoke(
            "Computer: " + systemInfo.ComputerName);

        logCallback?.Invoke(
            "User: " + systemInfo.FullUserName);

        logCallback?.Invoke(
            "Administrator: " +
            (systemInfo.IsAdministrator ? "Yes" : "No"));

        logCallback?.Invoke(
            "Operating system: " +
            systemInfo.OperatingSystem);

        logCallback?.Invoke(
            "Architecture: " +
            systemInfo.OperatingSystemArchitecture);

        logCallback?.Invoke(
            "Processor: " +
            systemInfo.ProcessorName);

        logCallback?.Invoke(
            $"Logical processors: {systemInfo.ProcessorCount}");

        logCallback?.Invoke(
            $"Memory: {systemInfo.TotalPhysicalMemoryGb:F1} GB");

        logCallback?.Invoke(
            "Uptime: " +
            systemInfo.UptimeText);

        logCallback?.Invoke(
            "Application version: " +
            systemInfo.AppVersion);

        var adapter =
            systemInfo.PrimaryNetworkAdapter;

        if (adapter != null)
        {
            string ipv4 =
                adapter.IPv4Addresses.Count > 0
                    ? string.Join(", ", adapter.IPv4Addresses)
                    : "Not available";

            string gateway =
                adapter.Gateways.Count > 0
                    ? string.Join(", ", adapter.Gateways)
                    : "Not available";

            string dns =
                adapter.DnsServers.Count > 0
                    ? string.Join(", ", adapter.DnsServers)
                    : "Not available";

            logCallback?.Invoke(
                $"Primary adapter: {adapter.Name} " +
                $"({adapter.InterfaceType})");

            logCallback?.Invoke(
                "IPv4: " + ipv4);

            logCallback?.Invoke(
                "Gateway: " + gateway);

            logCallback?.Invoke(
                "DNS servers: " + dns);

            logCallback?.Invoke(
                $"Link speed: {adapter.SpeedMbps:F0} Mbps");
        }

        logCallback?.Invoke("");
    }

    /// <summary>
    /// Logs each incident held by the manager as one aligned line with time, severity, source,
    /// title and message, or a single line when there are none. Only the successful path calls
    /// this.
    /// </summary>
    private void LogIncidentSummary(
        Action<string>? logCallback)
    {
        logCallback?.Invoke("");
        logCallback?.Invoke("Incident summary:");

        if (_incidentManager.Incidents.Count == 0)
        {
            logCallback?.Invoke("No incidents detected.");
            return;
        }

        foreach (var incident in _incidentManager.Incidents)
        {
            logCallback?.Invoke(
                $"{incident.Timestamp:HH:mm:ss}  " +
                $"{incident.Severity,-9}  " +
                $"{incident.Source,-6}  " +
                $"{incident.Title} - " +
                $"{incident.Message}");
        }
    }

    /// <summary>
    /// Clamps progress to 0–100, then maps it linearly into [start, end], so out-of-range values
    /// land on the band's ends. Math.Round rounds halves to even, so 7.5 becomes 8 but 2.5 becomes
    /// 2.
    /// </summary>
    private static int MapProgress(
        int progress,
        int start,
        int end)
    {
        progress = Math.Clamp(progress, 0, 100);

        return start +
               (int)Math.Round(
                   progress / 100.0 * (end - start));
    }
}
