/*
 * Checks the report's overall status line for three hand-built results: an all-passing run, one
 * with a critical incident, and one whose only problem is a failed DNS test.
 */
using VelnoNix.Diagnostics;
using VelnoNix.Engine;

namespace VelnoNix.Tests;

public class HtmlReportServiceTests
{
    /// <summary>
    /// Builds a new object per call, so each case mutates its own copy; every check here passes and
    /// there are no incidents.
    /// </summary>
    private static DiagnosticsRunResult CleanResult() => new()
    {
        ProfileName = "Quick",
        StartedAt = DateTime.Now,
        FinishedAt = DateTime.Now,
        PingMonitoring = new PingMonitoringResult { TotalChecks = 3, SuccessfulChecks = 3 },
        IperfRuns =
        [
            new IperfRunResult
            {
                SequenceNumber = 1,
                PlannedRunCount = 1,
                UploadResult = new IperfResult { Success = true, AverageMbps = 90 },
                DownloadResult = new IperfResult { Success = true, AverageMbps = 95 }
            }
        ],
        DnsResults = [new DnsTestResult { TestType = "System DNS", Host = "localhost", Success = true }]
    };

    [Fact]
    public void OverallVerdict_FollowsIncidentsAndChecks()
    {
        Assert.Contains(Verdict("ok", "No significant problems detected"), TestSupport.GenerateReport(CleanResult()));

        DiagnosticsRunResult critical = CleanResult();
        critical.Incidents.Add(new Incident { Severity = IncidentSeverity.Critical, Source = "SQL", Title = "SQL endpoint unavailable" });
        Assert.Contains(Verdict("critical", "Problems detected"), TestSupport.GenerateReport(critical));

        DiagnosticsRunResult failedDns = CleanResult();
        failedDns.DnsResults[0].Success = false;
        Assert.Contains(Verdict("warning", "Warnings detected"), TestSupport.GenerateReport(failedDns));
    }

    /// <summary>
    /// Environment.NewLine sits between label and value, matching the line breaks the report writes
    /// on the current platform.
    /// </summary>
    private static string Verdict(string cssClass, string text) =>
        $"<div class=\"label\">Overall status</div>{Environment.NewLine}<div class=\"value {cssClass}\">{text}</div>";
}
