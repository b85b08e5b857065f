/*
 * Drives DiagnosticsEngine end to end against the shared loopback servers fixture and checks the
 * run result, the callbacks and the generated HTML report. Each test builds a loopback
 * configuration for a chosen SQL port and shortens the Quick profile. It then covers one path: a
 * full run, a run stopped by its token, periodic iPerf scheduling, or an SQL endpoint that comes
 * up mid-run.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using VelnoNix.Diagnostics;
using VelnoNix.Engine;

namespace VelnoNix.Tests;

/// <summary>
/// Whole runs as the window's START button makes them: DiagnosticsEngine.RunAsync with the
/// window's callbacks, then HtmlReportService.Generate on the result.
/// </summary>
[Collection("loopback servers")]
public class DiagnosticsRunTests
{
    /// <summary>
    /// Shared by every class in the "loopback servers" collection, so these tests do not run in
    /// parallel with the other users of those servers.
    /// </summary>
    private readonly LoopbackServers _servers;

    public DiagnosticsRunTests(LoopbackServers servers)
    {
        _servers = servers;
    }

    /// <summary>
    /// Edits the Quick profile in place to one-second intervals and a single iPerf pass, keeping
    /// each run to a few seconds. The change is not undone, so the configuration passed in should
    /// be a fresh one.
    /// </summary>
    private static TestProfile ShortProfile(Configuration config, int totalDurationSeconds)
    {
        TestProfile profile = config.Profiles.First(item => item.Name == "Quick");
        profile.TotalDurationSeconds = totalDurationSeconds;
        profile.PingIntervalSeconds = 1;
        profile.SqlCheckIntervalSeconds = 1;
        profile.IperfDurationSeconds = 1;
        profile.IperfIntervalSeconds = 0;
        return profile;
    }

    [Fact]
    public async Task FullRun_FillsEveryPartAndTheReport()
    {
        // Port 0 lets the OS choose a free port, which is read back from LocalEndpoint after
        // Start. The listener never accepts, but pending connects still complete in its backlog,
        // so every SQL check succeeds.
        var sqlListener = new TcpListener(IPAddress.Loopback, 0);
        sqlListener.Start();
        Configuration config = _servers.LoopbackConfiguration(((IPEndPoint)sqlListener.LocalEndpoint).Port);
        TestProfile profile = ShortProfile(config, 3);

        var log = new List<string>();
        var progress = new List<int>();
        var internetResults = new List<InternetTargetResult>();
        var pingSamples = new List<PingMonitorSample>();
        var sqlChecks = new List<SqlPortResult>();
        var uploadSamples = new List<IperfSample>();
        var downloadSamples = new List<IperfSample>();
        var iperfResults = new List<IperfResult>();
        PingMonitoringResult? pingResult = null;
        SqlMonitoringResult? sqlResult = null;

        DiagnosticsRunResult result;
        try
        {
            // Arguments are positional and must follow RunAsync's parameter order. The log and
            // progress lists are locked so concurrent calls cannot corrupt them. Both iPerf result
            // callbacks feed one list, so it reads upload then download.
            result = await new DiagnosticsEngine(config).RunAsync(
                profile,
                message => { lock (log) log.Add(message); },
                (value, _) => { lock (progress) progress.Add(value); },
                internetResults.Add,
                pingSamples.Add,
                value => pingResult = value,
                sqlChecks.Add,
                value => sqlResult = value,
                null,
                uploadSamples.Add,
                downloadSamples.Add,
                iperfResults.Add,
                iperfResults.Add);
        }
        finally
        {
            // Stopped in finally so a failing run does not leave the port bound for later tests.
            sqlListener.Stop();
        }

        Assert.False(result.WasCancelled);
        Assert.NotNull(result.SystemInfo);

        Assert.Equal(["ZalteTra", "Loopback"], internetResults.Select(item => item.Name));
        Assert.All(result.InternetResults, item => Assert.True(item.Success));

        // Assert.Same confirms the completion callback receives the very object stored in the
        // result.
        Assert.Same(pingResult, result.PingMonitoring);
        Assert.NotEmpty(result.PingMonitoring!.Samples);
        Assert.Equal(result.PingMonitoring.Samples, pingSamples);
        Assert.All(pingSamples, sample => Assert.True(sample.Success, sample.Status));

        Assert.Same(sqlResult, result.SqlMonitoring);
        Assert.Equal(result.SqlMonitoring!.Checks, sqlChecks);
        Assert.Equal(100, result.SqlMonitoring.AvailabilityPercent);

        // An interval of 0 yields exactly one iPerf run; the error messages of both directions
        // become the failure text.
        IperfRunResult iperfRun = Assert.Single(result.IperfRuns);
        Assert.True(iperfRun.Success, iperfRun.UploadResult?.ErrorMessage + iperfRun.DownloadResult?.ErrorMessage);
        Assert.Equal([iperfRun.UploadResult!, iperfRun.DownloadResult!], iperfResults);
        Assert.Equal(iperfRun.UploadResult!.Samples, uploadSamples);
        Assert.Equal(iperfRun.DownloadResult!.Samples, downloadSamples);
        Assert.NotEmpty(uploadSamples);
        Assert.NotEmpty(downloadSamples);

        Assert.NotEmpty(result.DnsResults);
        Assert.True(result.TracerouteResult!.Success, result.TracerouteResult.Error);
        Assert.Empty(result.Incidents);

        Assert.Equal(100, progress[^1]);
        Assert.Equal("Diagnostics engine completed.", log[^1]);

        string html = TestSupport.GenerateReport(result);
        Assert.Contains("<div class=\"value \">Quick</div>", html);
        foreach (string section in new[]
        {
            "Computer &amp; User Information", "Overall summary", "Internet Quality", "Continuous Ping Monitoring",
            "SQL TCP Monitoring", "iPerf3 Throughput", "DNS Diagnostics", "Traceroute", "Incident Timeline"
        })
        {
            Assert.Contains($"<h2>{section}</h2>", html);
        }

        Assert.Contains("<h3>Latest upload sample timeline</h3>", html);
        Assert.Contains("<h3>Route hops</h3>", html);
    }

    [Fact]
    public async Task StoppedRun_ReturnsAPartialResultAndReport()
    {
        // A free port with no listener makes the SQL checks fail, and the 60 s profile would run
        // long; the token fires after 2 s.
        Configuration config = _servers.LoopbackConfiguration(TestSupport.FreeTcpPort());
        TestProfile profile = ShortProfile(config, 60);
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        var stopwatch = Stopwatch.StartNew();

        // No exception is expected: a cancelled run still returns a result flagged WasCancelled.
        DiagnosticsRunResult result = await new DiagnosticsEngine(config).RunAsync(profile, cancellationToken: stop.Token);

        Assert.True(result.WasCancelled);
        // The 10 s bound shows the stop cut the 60 s window short; the empty iPerf and DNS results
        // show those stages produced nothing.
        Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(10));
        Assert.Empty(result.IperfRuns);
        Assert.Empty(result.DnsResults);
        Assert.Contains("<div class=\"value warning\">Stopped by user</div>", TestSupport.GenerateReport(result));
    }

    [Fact]
    public async Task PeriodicIperf_RecordsNumberedRunsAndSkipsOneThatWouldEndLate()
    {
        Configuration config = _servers.LoopbackConfiguration(TestSupport.FreeTcpPort());
        TestProfile profile = ShortProfile(config, 12);
        // Turning off internet quality, SQL and traceroute keeps the run on the iPerf schedule,
        // which plans 12 / 3 = 4 runs.
        profile.IperfIntervalSeconds = 3;
        profile.RunInternetQuality = false;
        profile.RunSqlPortTest = false;
        profile.RunTraceroute = false;
        var log = new List<string>();

        DiagnosticsRunResult result = await new DiagnosticsEngine(config).RunAsync(
            profile,
            message => { lock (log) log.Add(message); });

        // Runs start every 3 s and need 2 x 1 s + 5 s, so the third would end after the 12 s window.
        Assert.Equal([1, 2], result.IperfRuns.Select(run => run.SequenceNumber));
        Assert.All(result.IperfRuns, run => Assert.Equal(4, run.PlannedRunCount));
        Assert.All(result.IperfRuns, run => Assert.True(run.Success));
        Assert.Contains("Skipping iPerf run 3/4: monitoring window is ending.", log);
        // The run-level DownloadResult mirrors the last completed iPerf run.
        Assert.Same(result.IperfRuns[^1].DownloadResult, result.DownloadResult);
    }

    [Fact]
    public async Task SqlEndpoint_ThatOpensLate_RaisesACriticalIncidentThenItsRecovery()
    {
        int port = TestSupport.FreeTcpPort();
        Configuration config = _servers.LoopbackConfiguration(port);
        TestProfile profile = ShortProfile(config, 4);
        profile.RunInternetQuality = false;
        profile.RunIperf = false;
        profile.RunTraceroute = false;
        var raised = new List<Incident>();
        // Created but not started, so SQL checks in the first 1.5 s are refused and later ones
        // connect. The run is not awaited, so the listener can open mid-run.
        var listener = new TcpListener(IPAddress.Loopback, port);

        Task<DiagnosticsRunResult> run = new DiagnosticsEngine(config).RunAsync(
            profile,
            incidentCallback: incident => { lock (raised) raised.Add(incident); });
        await Task.Delay(1500);
        listener.Start();

        DiagnosticsRunResult result;
        try
        {
            result = await run;
        }
        finally
        {
            listener.Stop();
        }

        List<Incident> sqlIncidents = result.Incidents.Where(incident => incident.Source == "SQL").ToList();
        // One outage gives exactly a Critical incident, marked recovered once a check succeeds,
        // followed by a Recovered incident whose title adds " recovered". The incident callback
        // saw the recovery too.
        Assert.Equal([IncidentSeverity.Critical, IncidentSeverity.Recovered], sqlIncidents.Select(incident => incident.Severity));
        Assert.True(sqlIncidents[0].IsRecovered);
        Assert.Equal("SQL endpoint unavailable recovered", sqlIncidents[1].Title);
        Assert.Contains(sqlIncidents[1], raised);
        Assert.Contains("<h2>Incident Timeline</h2>", TestSupport.GenerateReport(result));
    }
}
