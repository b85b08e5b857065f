/*
 * Turns one finished diagnostics run into a single self-contained HTML file. Generate builds a
 * file name from the profile and start time, asks BuildHtml for the markup and writes it as UTF-8.
 * BuildHtml emits a fixed head with an embedded stylesheet and an optional base64 logo, then calls
 * the Add…Section writers in a fixed order. Every writer appends to the same StringBuilder and
 * closes its own card div, including on each early return. The writers share AddMetric for
 * label/value tiles and Encode for text taken from the run, and send numeric series to
 * BuildLineChart, which places points with GetX and ValueToY and breaks lines at null (failed)
 * entries.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using VelnoNix.Diagnostics;
using VelnoNix.Engine;

namespace VelnoNix.Reports;

/// <summary>
/// The class has no fields, so one instance can produce any number of reports. Only Generate writes
/// to disk; every other member just builds strings, apart from GetLogoDataUri, which reads the logo
/// file.
/// </summary>
public class HtmlReportService
{
    /// <summary>
    /// Returns the full path of the written report. The name is a fixed prefix, the sanitized
    /// profile name and the run start time, ending in ".html". For example, profile "Office/LAN"
    /// becomes "Office_LAN" in the name, because '/' is an invalid file-name character.
    /// </summary>
    public string Generate(
        DiagnosticsRunResult result,
        string outputFolder)
    {
        // CreateDirectory does nothing when the folder already exists, so repeated reports can go
        // into the same folder.
        Directory.CreateDirectory(outputFolder);

        string safeProfile =
            MakeSafeFileName(result.ProfileName);

        // The time part uses hyphens instead of colons so the name stays a valid file name. Two
        // runs of the same profile that start in the same second get the same name, and the later
        // write replaces the earlier file.
        string html =
            $"DorbeTo_Toolkit_{safeProfile}_" +
            $"{result.StartedAt:yyyy-MM-dd_HH-mm-ss}.html";

        string fullPath =
            Path.Combine(
                outputFolder,
                html);

        string content =
            BuildHtml(result);

        // WriteAllText creates or overwrites the file. The UTF-8 bytes match the charset declared
        // in the document head, so non-ASCII names and messages display correctly.
        File.WriteAllText(
            fullPath,
            content,
            Encoding.UTF8);

        return fullPath;
    }

    /// <summary>
    /// Builds the whole document as one string: a head with inline CSS, a header with an optional
    /// logo, one card per section in fixed order, and a footer. The HTML tags are closed in the
    /// reverse order of the appends, so the structure depends on each section writer closing
    /// exactly what it opens.
    /// </summary>
    private static string BuildHtml(
        DiagnosticsRunResult result)
    {
        var html = new StringBuilder();

        html.AppendLine(
            "<!DOCTYPE html>");
        html.AppendLine(
            "<html lang=\"en\">");
        html.AppendLine("<head>");
        html.AppendLine(
            "<meta charset=\"utf-8\">");
        html.AppendLine(
            "<meta name=\"viewport\" " +
            "content=\"width=device-width, " +
            "initial-scale=1\">");
        html.AppendLine(
            "<title>DorbeTo Toolkit Report</title>");

        // The stylesheet is inlined so the file renders without external assets. The classes ok,
        // warning, critical, info and muted are the values the section writers pass as cssClass or
        // put on table cells. The print media block switches to a light background and keeps cards
        // from splitting across pages.
        html.AppendLine(@"<style>
    * {
        box-sizing: border-box;
    }

    body {
        margin: 0;
        padding: 32px;
        background: #0f172a;
        color: #e2e8f0;
        font-family: Arial, Helvetica, sans-serif;
    }

    .container {
        max-width: 1180px;
        margin: 0 auto;
    }

    h1 {
        color: #4ade80;
        margin: 0 0 6px 0;
    }

    h2 {
        color: #ffffff;
        margin: 0 0 18px 0;
    }

    h3 {
        color: #cbd5e1;
        margin: 20px 0 12px 0;
    }

    .brand-header {
        display: grid;
        grid-template-columns: minmax(0, 1fr) 430px;
        align-items: center;
        gap: 28px;
        margin-bottom: 28px;
    }

    .brand-title {
        min-width: 0;
    }

    .brand-logo-panel {
        background: #000000;
        border-radius: 14px;
        padding: 12px 16px;
        display: flex;
        align-items: center;
        justify-content: center;
    }

    .brand-logo {
        display: block;
        width: 100%;
        max-width: 400px;
        max-height: 115px;
        object-fit: contain;
    }

    .subtitle {
        color: #94a3b8;
        margin-top: 6px;
    }

    @media (max-width: 820px) {
        .brand-header {
            grid-template-columns: 1fr;
        }

        .brand-logo-panel {
            max-width: 520px;
        }
    }

    .card {
        background: #1e293b;
        border-radius: 14px;
        padding: 22px;
        margin-bottom: 18px;
        overflow: hidden;
    }

    .grid {
        display: grid;
        grid-template-columns:
            repeat(auto-fit, minmax(200px, 1fr));
        gap: 14px;
    }

    .metric {
        background: #111827;
        border-radius: 10px;
        padding: 14px;
        min-height: 82px;
    }

    .label {
        color: #94a3b8;
        font-size: 13px;
        margin-bottom: 7px;
    }

    .value {
        color: #ffffff;
        font-size: 20px;
        font-weight: bold;
        overflow-wrap: anywhere;
    }

    .ok {
        color: #4ade80;
    }

    .warning {
        color: #facc15;
    }

    .critical {
        color: #f87171;
    }

    .info {
        color: #60a5fa;
    }

    .muted {
        color: #94a3b8;
    }

    .chart-container {
        width: 100%;
        overflow-x: auto;
        margin-top: 18px;
        padding: 12px;
        background: #111827;
        border-radius: 10px;
    }

    svg {
        display: block;
        width: 100%;
        min-width: 650px;
        height: auto;
    }

    table {
        width: 100%;
        border-collapse: collapse;
    }

    th,
    td {
        padding: 10px;
        border-bottom: 1px solid #334155;
        text-align: left;
        vertical-align: top;
    }

    th {
        color: #94a3b8;
        font-weight: normal;
    }

    tr:last-child td {
        border-bottom: none;
    }

    .hop-timeout {
        color: #facc15;
    }

    .footer {
        margin-top: 28px;
        color: #64748b;
        font-size: 12px;
        text-align: center;
    }

    @media print {
        body {
            padding: 10px;
            background: white;
            color: black;
        }

        .card,
        .metric,
        .chart-container {
            background: #f4f4f5;
            color: black;
            break-inside: avoid;
        }

        h1,
        h2,
        h3,
        .value {
            color: black;
        }

        .brand-header {
            grid-template-columns: 1fr;
        }

        .brand-logo-panel {
            background: black;
            max-width: 520px;
        }

        .brand-logo {
            max-height: 95px;
        }
    }
</style>");

        html.AppendLine("</head>");
        html.AppendLine("<body>");
        html.AppendLine(
            "<div class=\"container\">");

        // An empty result (missing file or read error) makes the header render without the logo
        // panel.
        string? logoDataUri = GetLogoDataUri();

        html.AppendLine(
            "<div class=\"brand-header\">");

        html.AppendLine(
            "<div class=\"brand-title\">");

        html.AppendLine(
            "<h1>DorbeTo Toolkit Report</h1>");

        // This is the local time at generation, which can differ from the run's own Started and
        // Finished values shown in the test information card.
        html.AppendLine(
            "<div class=\"subtitle\">" +
            $"Generated " +
            $"{DateTime.Now:dd.MM.yyyy HH:mm:ss}" +
            "</div>");

        html.AppendLine("</div>");

        // The data URI is inserted without Encode because it is a fixed prefix followed by base64
        // characters, none of which need HTML escaping.
        if (!string.IsNullOrWhiteSpace(logoDataUri))
        {
            html.AppendLine(
                "<div class=\"brand-logo-panel\">");

            html.AppendLine(
                "<img class=\"brand-logo\" " +
                "src=\"" + logoDataUri + "\" " +
                "alt=\"TalreLio - Vaš IT partner\">");

            html.AppendLine("</div>");
        }

        html.AppendLine("</div>");

        // The order of these calls is the order of the cards in the report. Each call opens and
        // closes its own card, so any call can be moved or removed without breaking the markup.
        AddTestInformationSection(
            html,
            result);

        AddSystemInformationSection(
            html,
            result);

        AddOverallSummarySection(
            html,
            result);

        AddInternetSection(
            html,
            result);

        AddPingSection(
            html,
            result);

        AddSqlSection(
            html,
            result);

        AddIperfSection(
            html,
            result);

        AddDnsSection(
            html,
            result);

        AddTracerouteSection(
            html,
            result);

        AddIncidentSection(
            html,
            result);

        html.AppendLine(
            "<div class=\"footer\">" +
            "DorbeTo Toolkit · TalreLio · Vaš IT partner" +
            "</div>");

        html.AppendLine(
            "</div>");
        html.AppendLine(
            "</body>");
        html.AppendLine(
            "</html>");

        return html.ToString();
    }

    /// <summary>
    /// Writes the run header card. The SQL endpoint is shown as host:port only when the SQL test
    /// was enabled. The status tile is green for a completed run and yellow for a cancelled one.
    /// </summary>
    private static void AddTestInformationSection(
        StringBuilder html,
        DiagnosticsRunResult result)
    {
        html.AppendLine(
            "<div class=\"card\">");

        html.AppendLine(
            "<h2>Test information</h2>");

        html.AppendLine(
            "<div class=\"grid\">");

        AddMetric(
            html,
            "Profile",
            result.ProfileName);

        AddMetric(
            html,
            "Started",
            result.StartedAt.ToString(
                "dd.MM.yyyy HH:mm:ss"));

        AddMetric(
            html,
            "Finished",
            result.FinishedAt.ToString(
                "dd.MM.yyyy HH:mm:ss"));

        // FormatDuration picks hours, minutes or seconds depending on the length of the run.
        AddMetric(
            html,
            "Duration",
            FormatDuration(
                result.Duration));

        AddMetric(
            html,
            "SQL test",
            result.SqlTestEnabled
                ? "Enabled"
                : "Not selected",
            result.SqlTestEnabled
                ? "info"
                : "muted");

        AddMetric(
            html,
            "SQL endpoint",
            result.SqlTestEnabled
                ? $"{result.SqlHost}:" +
                  $"{result.SqlPort}"
                : "Not used");

        AddMetric(
            html,
            "Status",
            result.WasCancelled
                ? "Cancelled"
                : "Completed",
            result.WasCancelled
                ? "warning"
                : "ok");

        html.AppendLine("</div>");
        html.AppendLine("</div>");
    }

    /// <summary>
    /// Writes the computer, user and network-adapter card from result.SystemInfo. A null SystemInfo
    /// yields a one-line message instead of tiles.
    /// </summary>
    private static void AddSystemInformationSection(
        StringBuilder html,
        DiagnosticsRunResult result)
    {
        html.AppendLine("<div class=\"card\">");

        html.AppendLine(
            "<h2>Computer &amp; User Information</h2>");

        SystemInfoResult? systemInfo = result.SystemInfo;

        // Closing the card before returning keeps the outer container balanced.
        if (systemInfo == null)
        {
            html.AppendLine(
                "<p>No computer and user information " +
                "was collected.</p>");

            html.AppendLine("</div>");
            return;
        }

        html.AppendLine("<div class=\"grid\">");

        AddMetric(
            html,
            "Test ID",
            systemInfo.TestId);

        AddMetric(
            html,
            "Collected",
            systemInfo.CollectedAt.ToString(
                "dd.MM.yyyy HH:mm:ss"));

        AddMetric(
            html,
            "Computer name",
            systemInfo.ComputerName);

        AddMetric(
            html,
            "User",
            systemInfo.FullUserName);

        AddMetric(
            html,
            "Administrator",
            systemInfo.IsAdministrator
                ? "Yes"
                : "No",
            systemInfo.IsAdministrator
                ? "ok"
                : "warning");

        AddMetric(
            html,
            "Operating system",
            systemInfo.OperatingSystem);

        AddMetric(
            html,
            "OS version",
            systemInfo.OperatingSystemVersion);

        AddMetric(
            html,
            "OS architecture",
            systemInfo.OperatingSystemArchitecture);

        AddMetric(
            html,
            "Process architecture",
            systemInfo.ProcessArchitecture);

        AddMetric(
            html,
            "Processor",
            systemInfo.ProcessorName);

        AddMetric(
            html,
            "Logical processors",
            systemInfo.ProcessorCount.ToString());

        // A non-positive byte count is treated as unknown. Otherwise TotalPhysicalMemoryGb is
        // printed with one decimal, for example 15.9 GB.
        AddMetric(
            html,
            "Physical memory",
            systemInfo.TotalPhysicalMemoryBytes > 0
                ? $"{systemInfo.TotalPhysicalMemoryGb:F1} GB"
                : "Not available");

        AddMetric(
            html,
            "Last boot",
            systemInfo.BootTime.ToString(
                "dd.MM.yyyy HH:mm:ss"));

        AddMetric(
            html,
            "Uptime",
            systemInfo.UptimeText);

        AddMetric(
            html,
            "Time zone",
            systemInfo.TimeZoneDisplayName);

        AddMetric(
            html,
            "Culture",
            systemInfo.CurrentCulture);

        AddMetric(
            html,
            "Application version",
            systemInfo.AppVersion);

        html.AppendLine("</div>");

        // The heading is written even when no primary adapter exists, so the message below still
        // has a title.
        NetworkAdapterInfo? primaryAdapter =
            systemInfo.PrimaryNetworkAdapter;

        html.AppendLine(
            "<h3>Primary network adapter</h3>");

        if (primaryAdapter == null)
        {
            html.AppendLine(
                "<p>No active network adapter " +
                "was detected.</p>");
        }
        else
        {
            html.AppendLine("<div class=\"grid\">");

            AddMetric(
                html,
                "Adapter",
                primaryAdapter.Name);

            AddMetric(
                html,
                "Description",
                primaryAdapter.Description);

            AddMetric(
                html,
                "Interface type",
                primaryAdapter.InterfaceType);

            // Any status other than "Up" (compared case-insensitively), such as "Down" or
            // "Dormant", is colored as a warning.
            AddMetric(
                html,
                "Status",
                primaryAdapter.OperationalStatus,
                primaryAdapter.OperationalStatus
                    .Equals(
                        "Up",
                        StringComparison.OrdinalIgnoreCase)
                    ? "ok"
                    : "warning");

            // A multi-address adapter shows all addresses separated by ", ". An empty list shows
            // "Not available" rather than an empty tile; the same pattern applies to gateways, DNS
            // servers and DHCP servers.
            AddMetric(
                html,
                "IPv4 address",
                primaryAdapter.IPv4Addresses.Count > 0
                    ? string.Join(
                        ", ",
                        primaryAdapter.IPv4Addresses)
                    : "Not available");

            AddMetric(
                html,
                "Gateway",
                primaryAdapter.Gateways.Count > 0
                    ? string.Join(
                        ", ",
                        primaryAdapter.Gateways)
                    : "Not available");

            AddMetric(
                html,
                "DNS servers",
                primaryAdapter.DnsServers.Count > 0
                    ? string.Join(
                        ", ",
                        primaryAdapter.DnsServers)
                    : "Not available");

            AddMetric(
                html,
                "DHCP",
                primaryAdapter.UsesDhcp
                    ? "Enabled"
                    : "Not detected");

            AddMetric(
                html,
                "DHCP server",
                primaryAdapter.DhcpServers.Count > 0
                    ? string.Join(
                        ", ",
                        primaryAdapter.DhcpServers)
                    : "Not available");

            AddMetric(
                html,
                "MAC address",
                string.IsNullOrWhiteSpace(
                    primaryAdapter.MacAddress)
                        ? "Not available"
                        : primaryAdapter.MacAddress);

            AddMetric(
                html,
                "Link speed",
                primaryAdapter.SpeedBitsPerSecond > 0
                    ? $"{primaryAdapter.SpeedMbps:F0} Mbps"
                    : "Not available");

            html.AppendLine("</div>");
        }

        // =====================================================
        // All active network adapters
        // =====================================================

        if (systemInfo.NetworkAdapters.Count > 0)
        {
            html.AppendLine(
                "<h3>Active network adapters</h3>");

            html.AppendLine("<table>");
            html.AppendLine(
                "<tr><th>Adapter</th><th>Type</th><th>IPv4</th><th>Gateway</th><th>DNS</th><th>Link speed</th></tr>");

            // One row per adapter in list order. The primary adapter gets a "(Primary)" suffix,
            // and empty lists or a non-positive speed show "-". All cells pass through Encode
            // because names and descriptions come from the system.
            foreach (NetworkAdapterInfo adapter in systemInfo.NetworkAdapters)
            {
                string name =
                    adapter.IsPrimary
                        ? adapter.Name + " (Primary)"
                        : adapter.Name;

                string ipv4 =
                    adapter.IPv4Addresses.Count > 0
                        ? string.Join(", ", adapter.IPv4Addresses)
                        : "-";

                string gateway =
                    adapter.Gateways.Count > 0
                        ? string.Join(", ", adapter.Gateways)
                        : "-";

                string dns =
                    adapter.DnsServers.Count > 0
                        ? string.Join(", ", adapter.DnsServers)
                        : "-";

                string speed =
                    adapter.SpeedBitsPerSecond > 0
                        ? $"{adapter.SpeedMbps:F0} Mbps"
                        : "-";

                html.AppendLine("<tr>");

                html.AppendLine($"<td>{Encode(name)}</td>");
                html.AppendLine($"<td>{Encode(adapter.InterfaceType)}</td>");
                html.AppendLine($"<td>{Encode(ipv4)}</td>");
                html.AppendLine($"<td>{Encode(gateway)}</td>");
                html.AppendLine($"<td>{Encode(dns)}</td>");
                html.AppendLine($"<td>{Encode(speed)}</td>");

                html.AppendLine("</tr>");
            }

            html.AppendLine("</table>");
        }

        html.AppendLine("</div>");
    }

    /// <summary>
    /// Reduces the run to one headline status plus per-area tiles. Ping counts as fine only when a
    /// ping result exists and its loss is exactly zero. iPerf and DNS count as fine only when at
    /// least one run or test exists and all succeeded. SQL counts as fine when it was not selected
    /// at all.
    /// </summary>
    private static void AddOverallSummarySection(
        StringBuilder html,
        DiagnosticsRunResult result)
    {
        // =====================================================
        // Count incidents
        // =====================================================

        int criticalCount =
            result.Incidents.Count(
                item =>
                    item.Severity ==
                    IncidentSeverity.Critical);

        int warningCount =
            result.Incidents.Count(
                item =>
                    item.Severity ==
                    IncidentSeverity.Warning);

        // =====================================================
        // Ping monitoring
        // =====================================================

        bool pingMonitoringOk =
            result.PingMonitoring != null &&
            result.PingMonitoring.PacketLossPercent == 0;

        // =====================================================
        // SQL monitoring
        // =====================================================

        bool sqlRanAndOk =
            !result.SqlTestEnabled ||
            (
                result.SqlMonitoring != null &&
                result.SqlMonitoring.FailedChecks == 0
            );

        // =====================================================
        // iPerf
        // =====================================================

        bool iperfOk =
            result.IperfRuns.Count > 0 &&
            result.IperfRuns.All(
                run => run.Success);

        // =====================================================
        // DNS
        // =====================================================

        bool dnsOk =
            result.DnsResults.Count > 0 &&
            result.DnsResults.All(
                item => item.Success);

        // =====================================================
        // Overall result
        // =====================================================

        string overallStatus;
        string overallClass;

        // The branches are checked in priority order: cancellation beats critical incidents, which
        // beat warnings and failed areas. For example, a run with one Warning incident and no DNS
        // results reaches the third branch, and a cancelled run with critical incidents still
        // reads "Stopped by user".
        if (result.WasCancelled)
        {
            overallStatus =
                "Stopped by user";

            overallClass = "warning";
        }
        else if (criticalCount > 0)
        {
            overallStatus =
                "Problems detected";

            overallClass = "critical";
        }
        else if (
            warningCount > 0 ||
            !pingMonitoringOk ||
            !sqlRanAndOk ||
            !iperfOk ||
            !dnsOk)
        {
            overallStatus =
                "Warnings detected";

            overallClass = "warning";
        }
        else
        {
            overallStatus =
                "No significant problems detected";

            overallClass = "ok";
        }

        html.AppendLine(
            "<div class=\"card\">");

        html.AppendLine(
            "<h2>Overall summary</h2>");

        html.AppendLine(
            "<div class=\"grid\">");

        AddMetric(
            html,
            "Overall status",
            overallStatus,
            overallClass);

        AddMetric(
            html,
            "Ping monitoring",
            pingMonitoringOk
                ? "OK"
                : "Check results",
            pingMonitoringOk
                ? "ok"
                : "warning");

        // There are three states: not selected (muted), all checks passed (ok), or some failures
        // or a missing result (critical). SQL is the only area whose failure is shown in red here.
        AddMetric(
            html,
            "SQL availability",
            !result.SqlTestEnabled
                ? "Not run"
                : sqlRanAndOk
                    ? "OK"
                    : "Check results",
            !result.SqlTestEnabled
                ? "muted"
                : sqlRanAndOk
                    ? "ok"
                    : "critical");

        // With zero runs the text reads "Not completed" and the class is warning, because iperfOk
        // is false when the list is empty. The DNS tile below follows the same rule.
        AddMetric(
            html,
            "iPerf throughput",
            result.IperfRuns.Count == 0
                ? "Not completed"
                : iperfOk
                    ? $"{result.IperfRuns.Count} run(s) completed"
                    : "Check results",
            iperfOk
                ? "ok"
                : "warning");

        AddMetric(
            html,
            "DNS diagnostics",
            result.DnsResults.Count == 0
                ? "Not completed"
                : dnsOk
                    ? $"{result.DnsResults.Count} tests completed"
                    : "Check results",
            dnsOk
                ? "ok"
                : "warning");

        AddMetric(
            html,
            "Critical incidents",
            criticalCount.ToString(),
            criticalCount > 0
                ? "critical"
                : "ok");

        AddMetric(
            html,
            "Warnings",
            warningCount.ToString(),
            warningCount > 0
                ? "warning"
                : "ok");

        html.AppendLine("</div>");
        html.AppendLine("</div>");
    }

    /// <summary>
    /// One table row per Internet target in result order. The status cell is green or red from
    /// item.Success. The ping, loss and jitter numbers use one decimal and the current culture's
    /// decimal separator.
    /// </summary>
    private static void AddInternetSection(
        StringBuilder html,
        DiagnosticsRunResult result)
    {
        html.AppendLine("<div class=\"card\">");

        html.AppendLine(
            "<h2>Internet Quality</h2>");

        if (result.InternetResults.Count == 0)
        {
            html.AppendLine(
                "<p>No Internet Quality results.</p>");

            html.AppendLine("</div>");
            return;
        }

        html.AppendLine("<table>");
        html.AppendLine(
            "<tr><th>Target</th><th>Host</th>" +
            "<th>Status</th><th>Average ping</th>" +
            "<th>Packet loss</th><th>Jitter</th></tr>");

        foreach (InternetTargetResult item
            in result.InternetResults)
        {
            html.AppendLine("<tr>");

            html.AppendLine(
                $"<td>{Encode(item.Name)}</td>");

            html.AppendLine(
                $"<td>{Encode(item.Host)}</td>");

            html.AppendLine(
                $"<td class=\"" +
                $"{(item.Success ? "ok" : "critical")}\">" +
                $"{Encode(item.StatusText)}" +
                "</td>");

            html.AppendLine(
                $"<td>{item.AveragePing:F1} ms</td>");

            html.AppendLine(
                $"<td>{item.PacketLoss:F1}%</td>");

            html.AppendLine(
                $"<td>{item.Jitter:F1} ms</td>");

            html.AppendLine("</tr>");
        }

        html.AppendLine("</table>");
        html.AppendLine("</div>");
    }

    /// <summary>
    /// Writes summary tiles for the continuous ping plus a latency chart. A null PingMonitoring
    /// yields only a message.
    /// </summary>
    private static void AddPingSection(
        StringBuilder html,
        DiagnosticsRunResult result)
    {
        html.AppendLine("<div class=\"card\">");

        html.AppendLine(
            "<h2>Continuous Ping Monitoring</h2>");

        PingMonitoringResult? ping =
            result.PingMonitoring;

        if (ping == null)
        {
            html.AppendLine(
                "<p>No ping monitoring result.</p>");

            html.AppendLine("</div>");
            return;
        }

        html.AppendLine("<div class=\"grid\">");

        AddMetric(html, "Host", ping.Host);
        AddMetric(
            html,
            "Total checks",
            ping.TotalChecks.ToString());

        AddMetric(
            html,
            "Successful",
            ping.SuccessfulChecks.ToString(),
            "ok");

        AddMetric(
            html,
            "Failed",
            ping.FailedChecks.ToString(),
            ping.FailedChecks > 0
                ? "critical"
                : "ok");

        AddMetric(
            html,
            "Packet loss",
            $"{ping.PacketLossPercent:F2}%",
            ping.PacketLossPercent > 0
                ? "warning"
                : "ok");

        AddMetric(
            html,
            "Average ping",
            $"{ping.AveragePingMs:F1} ms");

        AddMetric(
            html,
            "Minimum ping",
            $"{ping.MinimumPingMs} ms");

        AddMetric(
            html,
            "Maximum ping",
            $"{ping.MaximumPingMs} ms");

        AddMetric(
            html,
            "Jitter",
            $"{ping.JitterMs:F1} ms");

        AddMetric(
            html,
            "Longest outage",
            $"{ping.LongestOutageMs} ms",
            ping.LongestOutageMs > 0
                ? "critical"
                : "ok");

        html.AppendLine("</div>");

        // Failed samples become null so the chart breaks the line at them and draws a red cross
        // instead of plotting a zero latency.
        List<double?> pingValues =
            ping.Samples
                .Select(sample =>
                    sample.Success
                        ? (double?)sample.RoundtripTimeMs
                        : null)
                .ToList();

        html.AppendLine(
            "<h3>Ping timeline</h3>");

        // The 100 ms and 150 ms thresholds are drawn as dashed lines. Because the chart maximum is
        // raised to include them, the y-axis always reaches at least 150 × 1.15 = 172.5 ms.
        html.AppendLine(
            BuildLineChart(
                pingValues,
                "Ping latency",
                "ms",
                warningThreshold: 100,
                criticalThreshold: 150));

        html.AppendLine("</div>");
    }

        /// <summary>
        /// Writes the SQL TCP card. It distinguishes "not selected" (muted note) from "selected but
        /// no result" (plain message) before drawing tiles and a connect-time chart.
        /// </summary>
        private static void AddSqlSection(
            StringBuilder html,
            DiagnosticsRunResult result)
    {
        html.AppendLine(
            "<div class=\"card\">");

        html.AppendLine(
            "<h2>SQL TCP Monitoring</h2>");

        if (!result.SqlTestEnabled)
        {
            html.AppendLine(
                "<p class=\"muted\">" +
                "SQL TCP monitoring was not selected " +
                "for this run." +
                "</p>");

            html.AppendLine("</div>");

            return;
        }

        SqlMonitoringResult? sql =
            result.SqlMonitoring;

        if (sql == null)
        {
            html.AppendLine(
                "<p>No SQL monitoring result.</p>");

            html.AppendLine("</div>");

            return;
        }

        html.AppendLine("<div class=\"grid\">");

        AddMetric(
            html,
            "Endpoint",
            $"{sql.Host}:{sql.Port}");

        AddMetric(
            html,
            "Total checks",
            sql.TotalChecks.ToString());

        AddMetric(
            html,
            "Successful",
            sql.SuccessfulChecks.ToString(),
            "ok");

        AddMetric(
            html,
            "Failed",
            sql.FailedChecks.ToString(),
            sql.FailedChecks > 0
                ? "critical"
                : "ok");

        // Exactly 99.9 % is still green; 99.89 % is yellow.
        AddMetric(
            html,
            "Availability",
            $"{sql.AvailabilityPercent:F2}%",
            sql.AvailabilityPercent >= 99.9
                ? "ok"
                : "warning");

        AddMetric(
            html,
            "Average TCP connect",
            $"{sql.AverageConnectTimeMs:F1} ms");

        AddMetric(
            html,
            "Maximum TCP connect",
            $"{sql.MaximumConnectTimeMs} ms");

        html.AppendLine("</div>");

        // Failed connection attempts become null, so the timeline shows gaps with red crosses
        // where the TCP connect failed.
        List<double?> sqlValues =
            sql.Checks
                .Select(check =>
                    check.Success
                        ? (double?)check.TcpConnectTimeMs
                        : null)
                .ToList();

        html.AppendLine(
            "<h3>SQL TCP connection timeline</h3>");

        // The chart ceiling is at least 500 × 1.15 = 575 ms because the critical threshold is
        // included in the maximum.
        html.AppendLine(
            BuildLineChart(
                sqlValues,
                "SQL TCP connection time",
                "ms",
                warningThreshold: 250,
                criticalThreshold: 500));

        html.AppendLine("</div>");
    }

    /// <summary>
    /// Writes the throughput card: summary tiles over all runs, a per-run table, per-run average
    /// charts, and sample charts for the latest run that has data.
    /// </summary>
    private static void AddIperfSection(
    StringBuilder html,
    DiagnosticsRunResult result)
    {
        html.AppendLine("<div class=\"card\">");

        html.AppendLine(
            "<h2>iPerf3 Throughput</h2>");

        // Sorting by SequenceNumber makes the table rows, the run charts and the choice of the
        // "latest" run follow the schedule order, whatever order the runs were stored in.
        List<IperfRunResult> runs =
            result.IperfRuns
                .OrderBy(run => run.SequenceNumber)
                .ToList();

        if (runs.Count == 0)
        {
            html.AppendLine(
                "<p>No iPerf results were recorded.</p>");

            html.AppendLine("</div>");
            return;
        }

        // Only directions that succeeded contribute. A run with a failed upload and a successful
        // download adds one value to downloads and none to uploads, so the two lists can differ in
        // length.
        List<double> uploads =
            runs
                .Where(run => run.UploadResult?.Success == true)
                .Select(run => run.UploadResult!.AverageMbps)
                .ToList();

        List<double> downloads =
            runs
                .Where(run => run.DownloadResult?.Success == true)
                .Select(run => run.DownloadResult!.AverageMbps)
                .ToList();

        html.AppendLine("<div class=\"grid\">");

        AddMetric(
            html,
            "Recorded runs",
            runs.Count.ToString(),
            runs.Count > 0 ? "ok" : "warning");

        AddMetric(
            html,
            "Successful runs",
            $"{runs.Count(run => run.Success)}/{runs.Count}",
            runs.All(run => run.Success) ? "ok" : "warning");

        AddMetric(
            html,
            "Average upload",
            uploads.Count > 0
                ? $"{uploads.Average():F1} Mbps"
                : "Not available",
            uploads.Count > 0 ? "ok" : "warning");

        AddMetric(
            html,
            "Average download",
            downloads.Count > 0
                ? $"{downloads.Average():F1} Mbps"
                : "Not available",
            downloads.Count > 0 ? "ok" : "warning");

        AddMetric(
            html,
            "Minimum upload",
            uploads.Count > 0
                ? $"{uploads.Min():F1} Mbps"
                : "Not available");

        AddMetric(
            html,
            "Maximum upload",
            uploads.Count > 0
                ? $"{uploads.Max():F1} Mbps"
                : "Not available");

        AddMetric(
            html,
            "Minimum download",
            downloads.Count > 0
                ? $"{downloads.Min():F1} Mbps"
                : "Not available");

        AddMetric(
            html,
            "Maximum download",
            downloads.Count > 0
                ? $"{downloads.Max():F1} Mbps"
                : "Not available");

        html.AppendLine("</div>");

        html.AppendLine(
            "<h3>Scheduled iPerf runs</h3>");

        html.AppendLine("<table>");
        html.AppendLine(
            "<tr><th>Run</th>" +
            "<th>Started</th>" +
            "<th>Upload</th>" +
            "<th>Download</th>" +
            "<th>Status</th></tr>");

        foreach (IperfRunResult run in runs)
        {
            // There are three outcomes per direction: the average in Mbps, "Not run" when no
            // result object exists, or "Failed: " plus the error text. The text is encoded when
            // written.
            string uploadText =
                run.UploadResult?.Success == true
                    ? $"{run.UploadResult.AverageMbps:F1} Mbps"
                    : run.UploadResult == null
                        ? "Not run"
                        : "Failed: " +
                          run.UploadResult.ErrorMessage;

            string downloadText =
                run.DownloadResult?.Success == true
                    ? $"{run.DownloadResult.AverageMbps:F1} Mbps"
                    : run.DownloadResult == null
                        ? "Not run"
                        : "Failed: " +
                          run.DownloadResult.ErrorMessage;

            string statusClass =
                run.Success
                    ? "ok"
                    : "warning";

            html.AppendLine("<tr>");

            // Shows the position within the plan, for example "3/6" for the third of six scheduled
            // runs.
            html.AppendLine(
                $"<td>{run.SequenceNumber}/" +
                $"{run.PlannedRunCount}</td>");

            html.AppendLine(
                $"<td>{run.StartedAt:dd.MM.yyyy HH:mm:ss}</td>");

            html.AppendLine(
                $"<td>{Encode(uploadText)}</td>");

            html.AppendLine(
                $"<td>{Encode(downloadText)}</td>");

            html.AppendLine(
                $"<td class=\"{statusClass}\">" +
                $"{(run.Success ? "Completed" : "Check results")}" +
                "</td>");

            html.AppendLine("</tr>");
        }

        html.AppendLine("</table>");

        // =====================================================
        // Charts: throughput by scheduled run.
        // =====================================================

        if (runs.Count > 1)
        {
            html.AppendLine(
                "<h3>Average throughput by scheduled run</h3>");

            // This block runs only with at least two runs, since a single point would not show a
            // trend. Each run keeps its slot; a failed or missing direction becomes null and shows
            // as a gap with a cross at that run's position.
            List<double?> uploadValues =
                runs
                    .Select(run =>
                        run.UploadResult?.Success == true
                            ? (double?)run.UploadResult.AverageMbps
                            : null)
                    .ToList();

            List<double?> downloadValues =
                runs
                    .Select(run =>
                        run.DownloadResult?.Success == true
                            ? (double?)run.DownloadResult.AverageMbps
                            : null)
                    .ToList();

            html.AppendLine(
                BuildLineChart(
                    uploadValues,
                    "Upload average by run",
                    "Mbps"));

            html.AppendLine(
                BuildLineChart(
                    downloadValues,
                    "Download average by run",
                    "Mbps"));
        }

        // =====================================================
        // Detailed samples from the latest recorded iPerf run.
        // =====================================================

        IperfRunResult? detailRun =
            runs.LastOrDefault(
                run =>
                    run.UploadResult != null ||
                    run.DownloadResult != null);

        // The detail run is the last run in sequence order that has an upload or download result.
        // Each sample chart appears only when that direction exists and has at least one sample;
        // because all samples have a value, those charts never show failure crosses.
        if (detailRun?.UploadResult?.Samples.Count > 0)
        {
            html.AppendLine(
                "<h3>Latest upload sample timeline</h3>");

            List<double?> uploadSamples =
                detailRun.UploadResult.Samples
                    .Select(sample => (double?)sample.Mbps)
                    .ToList();

            html.AppendLine(
                BuildLineChart(
                    uploadSamples,
                    "Latest upload throughput",
                    "Mbps"));
        }

        if (detailRun?.DownloadResult?.Samples.Count > 0)
        {
            html.AppendLine(
                "<h3>Latest download sample timeline</h3>");

            List<double?> downloadSamples =
                detailRun.DownloadResult.Samples
                    .Select(sample => (double?)sample.Mbps)
                    .ToList();

            html.AppendLine(
                BuildLineChart(
                    downloadSamples,
                    "Latest download throughput",
                    "Mbps"));
        }

        html.AppendLine("</div>");
    }


    /// <summary>
    /// Writes the DNS card: counts, the average time over successful tests, a table of every test
    /// and a resolution-time chart.
    /// </summary>
    private static void AddDnsSection(
        StringBuilder html,
        DiagnosticsRunResult result)
    {
        html.AppendLine(
            "<div class=\"card\">");

        html.AppendLine(
            "<h2>DNS Diagnostics</h2>");

        if (result.DnsResults.Count == 0)
        {
            html.AppendLine(
                "<p>No DNS diagnostic results.</p>");

            html.AppendLine("</div>");

            return;
        }

        int successCount =
            result.DnsResults.Count(
                item => item.Success);

        // A test counts as system DNS when its TestType equals "System DNS", compared
        // case-insensitively. Every other test is counted as a direct resolver test, so the two
        // counts always add up to the total.
        int systemCount =
            result.DnsResults.Count(
                item =>
                    item.TestType.Equals(
                        "System DNS",
                        StringComparison.OrdinalIgnoreCase));

        int directCount =
            result.DnsResults.Count -
            systemCount;

        html.AppendLine(
            "<div class=\"grid\">");

        // All tests passing is green, some passing is yellow and none passing is red; for example
        // 5/6 is yellow and 0/6 is red.
        AddMetric(
            html,
            "Successful tests",
            $"{successCount}/{result.DnsResults.Count}",
            successCount == result.DnsResults.Count
                ? "ok"
                : successCount > 0
                    ? "warning"
                    : "critical");

        AddMetric(
            html,
            "System DNS tests",
            systemCount.ToString());

        AddMetric(
            html,
            "Direct resolver tests",
            directCount.ToString());

        var successfulResults =
            result.DnsResults
                .Where(item => item.Success)
                .ToList();

        // Failed tests are left out of the average, so their timeout times do not inflate it. With
        // no successes the tile reads "Not available".
        AddMetric(
            html,
            "Average DNS time",
            successfulResults.Count > 0
                ? $"{successfulResults.Average(item => item.ResolutionTimeMs):F1} ms"
                : "Not available");

        html.AppendLine(
            "</div>");

        html.AppendLine(
            "<p class=\"muted\">" +
            "System DNS uses the DNS configuration active " +
            "in Windows. Direct resolver tests send independent " +
            "DNS queries to the listed resolver address on UDP port 53." +
            "</p>");

        html.AppendLine("<table>");

        html.AppendLine(
            "<tr>" +
            "<th>Test type</th>" +
            "<th>Resolver</th>" +
            "<th>Host</th>" +
            "<th>Status</th>" +
            "<th>Time</th>" +
            "<th>Addresses / error</th>" +
            "</tr>");

        foreach (DnsTestResult item
            in result.DnsResults)
        {
            // System DNS rows show only the resolver name. Direct tests add the queried address in
            // parentheses.
            string resolverText =
                item.TestType.Equals(
                    "System DNS",
                    StringComparison.OrdinalIgnoreCase)
                        ? item.ResolverName
                        : $"{item.ResolverName} " +
                          $"({item.ResolverAddress})";

            // Failed rows show the response code followed by the error text in place of the
            // resolved addresses.
            string addressText =
                item.Success
                    ? item.ResolvedAddressesText
                    : $"{item.ResponseCode}: {item.Error}";

            html.AppendLine("<tr>");

            html.AppendLine(
                $"<td>{Encode(item.TestType)}</td>");

            html.AppendLine(
                $"<td>{Encode(resolverText)}</td>");

            html.AppendLine(
                $"<td>{Encode(item.Host)}</td>");

            html.AppendLine(
                $"<td class=\"" +
                $"{(item.Success ? "ok" : "warning")}\">" +
                $"{(item.Success ? "OK" : "Failed")}" +
                $"</td>");

            html.AppendLine(
                $"<td>{item.ResolutionTimeMs} ms</td>");

            html.AppendLine(
                $"<td>{Encode(addressText)}</td>");

            html.AppendLine("</tr>");
        }

        html.AppendLine("</table>");

        List<double?> dnsTimes =
            result.DnsResults
                .Select(item =>
                    item.Success
                        ? (double?)item.ResolutionTimeMs
                        : null)
                .ToList();

        html.AppendLine(
            "<h3>DNS response time</h3>");

        // The 250 ms warning and 1000 ms critical lines lift the chart ceiling to at least 1150
        // ms, so short resolution times sit near the bottom of the chart.
        html.AppendLine(
            BuildLineChart(
                dnsTimes,
                "DNS resolution time by test",
                "ms",
                warningThreshold: 250,
                criticalThreshold: 1000));

        html.AppendLine("</div>");
    }

   /// <summary>
   /// Writes the route card from result.TracerouteResult. A null result is reported as the step not
   /// being enabled for the profile.
   /// </summary>
   private static void AddTracerouteSection(
    StringBuilder html,
    DiagnosticsRunResult result)
{
    html.AppendLine("<div class=\"card\">");

    html.AppendLine(
        "<h2>Traceroute</h2>");

    TracerouteResult? traceroute =
        result.TracerouteResult;

    if (traceroute == null)
    {
        html.AppendLine(
            "<p>Traceroute was not enabled " +
            "for this profile.</p>");

        html.AppendLine("</div>");
        return;
    }

    // =========================================================
    // Traceroute metrics
    // =========================================================

    html.AppendLine("<div class=\"grid\">");

    AddMetric(
        html,
        "Target",
        traceroute.Host);

    AddMetric(
        html,
        "Target reached",
        traceroute.Success
            ? "Yes"
            : "No",
        traceroute.Success
            ? "ok"
            : "warning");

    AddMetric(
        html,
        "Total hops",
        traceroute.TotalHops.ToString());

    // When the target was not reached, the status tile shows traceroute.Error (encoded by
    // AddMetric) instead of "Completed".
    AddMetric(
        html,
        "Status",
        traceroute.Success
            ? "Completed"
            : traceroute.Error,
        traceroute.Success
            ? "ok"
            : "warning");

    html.AppendLine("</div>");

    // =========================================================
    // Route hops
    // =========================================================

    if (traceroute.Hops.Count == 0)
    {
        // With no hops the card is closed here, so neither the table nor the chart is produced.
        html.AppendLine(
            "<p>No traceroute hops were recorded.</p>");

        html.AppendLine("</div>");
        return;
    }

    html.AppendLine(
        "<h3>Route hops</h3>");

    html.AppendLine("<table>");
    html.AppendLine(
        "<tr>" +
        "<th>Hop</th>" +
        "<th>Address</th>" +
        "<th>RTT</th>" +
        "<th>Status</th>" +
        "</tr>");

    foreach (TracerouteHop hop
        in traceroute.Hops)
    {
        // Hops that did not answer get the yellow hop-timeout class on every cell except the hop
        // number, and "*" in place of a round-trip time.
        string rowClass =
            hop.Success
                ? ""
                : "hop-timeout";

        html.AppendLine("<tr>");

        html.AppendLine(
            $"<td>{hop.HopNumber}</td>");

        html.AppendLine(
            $"<td class=\"{rowClass}\">" +
            $"{Encode(hop.Address)}" +
            "</td>");

        html.AppendLine(
            $"<td class=\"{rowClass}\">" +
            (hop.Success
                ? $"{hop.RoundtripTimeMs} ms"
                : "*") +
            "</td>");

        html.AppendLine(
            $"<td class=\"{rowClass}\">" +
            $"{Encode(hop.Status)}" +
            "</td>");

        html.AppendLine("</tr>");
    }

    html.AppendLine("</table>");

    List<double?> hopTimes =
        traceroute.Hops
            .Select(hop =>
                hop.Success
                    ? (double?)hop.RoundtripTimeMs
                    : null)
            .ToList();

    html.AppendLine(
        "<h3>Route latency</h3>");

    // Unanswered hops become null, so the RTT line breaks at them and shows crosses at their
    // positions.
    html.AppendLine(
        BuildLineChart(
            hopTimes,
            "Traceroute RTT by hop",
            "ms",
            warningThreshold: 80,
            criticalThreshold: 150));

    html.AppendLine("</div>");
}

    /// <summary>
    /// Lists every incident in time order with a severity-colored cell. With no incidents it shows
    /// a single green line instead of a table.
    /// </summary>
    private static void AddIncidentSection(
        StringBuilder html,
        DiagnosticsRunResult result)
    {
        html.AppendLine(
            "<div class=\"card\">");
        html.AppendLine(
            "<h2>Incident Timeline</h2>");

        if (result.Incidents.Count == 0)
        {
            html.AppendLine(
                "<p class=\"ok\">" +
                "No incidents detected." +
                "</p>");

            html.AppendLine("</div>");

            return;
        }

        html.AppendLine("<table>");
        html.AppendLine(
            "<tr><th>Time</th><th>Severity</th>" +
            "<th>Source</th><th>Title</th><th>Message</th></tr>");

        // Incidents are sorted ascending by Timestamp. Only the time of day is printed, so
        // incidents from different days with the same clock time look alike.
        foreach (Incident item in
            result.Incidents
                .OrderBy(item => item.Timestamp))
        {
            // Recovered maps to green and Info to blue. Any other severity gets no class and uses
            // the default text color.
            string cssClass =
                item.Severity switch
                {
                    IncidentSeverity.Critical =>
                        "critical",
                    IncidentSeverity.Warning =>
                        "warning",
                    IncidentSeverity.Recovered =>
                        "ok",
                    IncidentSeverity.Info =>
                        "info",
                    _ =>
                        ""
                };

            html.AppendLine("<tr>");

            html.AppendLine(
                $"<td>{item.Timestamp:HH:mm:ss}</td>");

            html.AppendLine(
                $"<td class=\"{cssClass}\">" +
                $"{Encode(item.Severity.ToString())}" +
                "</td>");

            html.AppendLine(
                $"<td>{Encode(item.Source)}</td>");

            html.AppendLine(
                $"<td>{Encode(item.Title)}</td>");

            html.AppendLine(
                $"<td>{Encode(item.Message)}</td>");

            html.AppendLine("</tr>");
        }

        html.AppendLine("</table>");
        html.AppendLine("</div>");
    }



    /// <summary>
    /// Renders one series as inline SVG. Non-null values are joined into polylines, null values
    /// become red crosses at mid-height, and optional threshold values are drawn as dashed lines.
    /// The scale runs from zero to the largest of the data and thresholds, plus 15 % headroom.
    /// </summary>
    private static string BuildLineChart(
    IReadOnlyList<double?> values,
    string title,
    string unit,
    double? warningThreshold = null,
    double? criticalThreshold = null)
    {
        // The plot area is 820 × 180 units, starting 60 from the left and 35 from the top. The
        // viewBox adds 80 units in each direction (900 × 260) to leave room for the axis labels
        // and the title.
        const double chartWidth = 820;
        const double chartHeight = 180;
        const double left = 60;
        const double top = 35;

        List<double> numericValues =
            values
                .Where(item => item.HasValue)
                .Select(item => item!.Value)
                .ToList();

        // This also covers an empty list and a list of only failures; in both cases no SVG is
        // produced.
        if (numericValues.Count == 0)
        {
            return
                "<div class=\"chart-container\">" +
                "<div class=\"muted\">" +
                "No chart data available." +
                "</div>" +
                "</div>";
        }

        // Example: data peaking at 120 with a critical threshold of 150 gives maximum 150, and
        // then 150 × 1.15 = 172.5 after the headroom step below.
        double maximum =
            numericValues.Max();

        if (warningThreshold.HasValue)
        {
            maximum =
                Math.Max(
                    maximum,
                    warningThreshold.Value);
        }

        if (criticalThreshold.HasValue)
        {
            maximum =
                Math.Max(
                    maximum,
                    criticalThreshold.Value);
        }

        // The floor of 1 keeps the scale positive when all values are zero and no thresholds are
        // given, so ValueToY never divides by zero.
        maximum = Math.Max(maximum * 1.15, 1);

        var svg = new StringBuilder();

        svg.AppendLine(
            "<div class=\"chart-container\">");

        svg.AppendLine(
            $"<svg viewBox=\"0 0 " +
            $"{chartWidth + 80} " +
            $"{chartHeight + 80}\" " +
            "xmlns=\"http://www.w3.org/2000/svg\">");

        // title
        svg.AppendLine(
            $"<text x=\"{left}\" y=\"20\" " +
            "fill=\"#cbd5e1\" " +
            "font-size=\"14\">" +
            Encode(title) +
            "</text>");

        // horizontal grid
        for (int step = 0; step <= 4; step++)
        {
            // Five grid lines go from the top (the full maximum) to the bottom (zero). With
            // maximum 172.5, the label values are 172.5, 129.375, 86.25, 43.125 and 0, each shown
            // with one decimal.
            double y =
                top +
                chartHeight * step / 4.0;

            double value =
                maximum * (4 - step) / 4.0;

            svg.AppendLine(
                $"<line x1=\"{left}\" y1=\"{ToSvg(y)}\" " +
                $"x2=\"{ToSvg(left + chartWidth)}\" " +
                $"y2=\"{ToSvg(y)}\" " +
                $"stroke=\"#334155\" stroke-width=\"1\" />");

            svg.AppendLine(
                $"<text x=\"4\" " +
                $"y=\"{ToSvg(y + 4)}\" " +
                $"fill=\"#94a3b8\" " +
                $"font-size=\"11\">" +
                $"{value:F1} {Encode(unit)}" +
                $"</text>");
        }

        // Thresholds go through the same ValueToY as the data, so a dashed line sits exactly where
        // a data point of that value would be.
        if (warningThreshold.HasValue)
        {
            double y =
                ValueToY(
                    warningThreshold.Value,
                    maximum,
                    top,
                    chartHeight);

            svg.AppendLine(
                $"<line x1=\"{left}\" " +
                $"y1=\"{ToSvg(y)}\" " +
                $"x2=\"{ToSvg(left + chartWidth)}\" " +
                $"y2=\"{ToSvg(y)}\" " +
                $"stroke=\"#facc15\" " +
                $"stroke-width=\"1\" " +
                $"stroke-dasharray=\"6,5\" />");
        }

        if (criticalThreshold.HasValue)
        {
            double y =
                ValueToY(
                    criticalThreshold.Value,
                    maximum,
                    top,
                    chartHeight);

            svg.AppendLine(
                $"<line x1=\"{left}\" " +
                $"y1=\"{ToSvg(y)}\" " +
                $"x2=\"{ToSvg(left + chartWidth)}\" " +
                $"y2=\"{ToSvg(y)}\" " +
                $"stroke=\"#f87171\" " +
                $"stroke-width=\"1\" " +
                $"stroke-dasharray=\"6,5\" />");
        }

        // line
        List<List<(double X, double Y)>> segments =
            BuildChartSegments(
                values,
                maximum,
                left,
                top,
                chartWidth,
                chartHeight);

        // A run of one isolated value, between failures or at an edge, cannot form a line, so it
        // is drawn as a small dot instead.
        foreach (List<(double X, double Y)>
            segment in segments)
        {
            if (segment.Count == 1)
            {
                (double x, double y) =
                    segment[0];

                svg.AppendLine(
                    $"<circle cx=\"{ToSvg(x)}\" " +
                    $"cy=\"{ToSvg(y)}\" r=\"3\" " +
                    $"fill=\"#4ade80\" />");
            }
            else
            {
                string points =
                    string.Join(
                        " ",
                        segment.Select(
                            point =>
                                ToSvg(point.X) +
                                "," +
                                ToSvg(point.Y)));

                svg.AppendLine(
                    $"<polyline points=\"{points}\" " +
                    $"fill=\"none\" " +
                    $"stroke=\"#4ade80\" " +
                    $"stroke-width=\"2.5\" " +
                    $"stroke-linejoin=\"round\" " +
                    $"stroke-linecap=\"round\" />");
            }
        }

        // failed checks
        for (int index = 0;
             index < values.Count;
             index++)
        {
            // Only the null entries get a marker here, at the same x slot they would have had as
            // data points.
            if (values[index].HasValue)
            {
                continue;
            }

            double x =
                GetX(
                    index,
                    values.Count,
                    left,
                    chartWidth);

            // Failures have no value, so the cross is drawn at a fixed height: 35 + 180 / 2 = 125.
            double y =
                top + chartHeight / 2;

            svg.AppendLine(
                $"<line x1=\"{ToSvg(x - 4)}\" " +
                $"y1=\"{ToSvg(y - 4)}\" " +
                $"x2=\"{ToSvg(x + 4)}\" " +
                $"y2=\"{ToSvg(y + 4)}\" " +
                $"stroke=\"#f87171\" " +
                $"stroke-width=\"2\" />");

            svg.AppendLine(
                $"<line x1=\"{ToSvg(x + 4)}\" " +
                $"y1=\"{ToSvg(y - 4)}\" " +
                $"x2=\"{ToSvg(x - 4)}\" " +
                $"y2=\"{ToSvg(y + 4)}\" " +
                $"stroke=\"#f87171\" " +
                $"stroke-width=\"2\" />");
        }

        // axis labels
        svg.AppendLine(
            $"<text x=\"{left}\" " +
            $"y=\"{ToSvg(chartHeight + top + 33)}\" " +
            $"fill=\"#94a3b8\" font-size=\"11\">" +
            $"Start" +
            $"</text>");

        svg.AppendLine(
            $"<text x=\"{ToSvg(left + chartWidth - 28)}\" " +
            $"y=\"{ToSvg(chartHeight + top + 33)}\" " +
            $"fill=\"#94a3b8\" font-size=\"11\">" +
            $"End" +
            $"</text>");

        svg.AppendLine("</svg>");
        svg.AppendLine("</div>");

        return svg.ToString();
    }

    /// <summary>
    /// Splits the series into runs of consecutive non-null values and converts each value to chart
    /// coordinates. For example, [10, 12, null, 15] gives two segments, points 0–1 and point 3,
    /// while index 2 keeps its x slot empty.
    /// </summary>
    private static List<List<(double X, double Y)>>
        BuildChartSegments(
            IReadOnlyList<double?> values,
            double maximum,
            double left,
            double top,
            double chartWidth,
            double chartHeight)
    {
        var segments =
            new List<List<(double X, double Y)>>();

        List<(double X, double Y)> current =
            new();

        for (int index = 0;
             index < values.Count;
             index++)
        {
            double? value = values[index];

            if (!value.HasValue)
            {
                // Consecutive nulls, or a null at the start, produce no empty segments because
                // only a non-empty current list is closed.
                if (current.Count > 0)
                {
                    segments.Add(current);
                    current = new();
                }

                continue;
            }

            double x =
                GetX(index, values.Count, left, chartWidth);

            double y =
                ValueToY(
                    value.Value,
                    maximum,
                    top,
                    chartHeight);

            current.Add((x, y));
        }

        // The last run of values has no null after it, so it is added here.
        if (current.Count > 0)
        {
            segments.Add(current);
        }

        return segments;
    }

    /// <summary>
    /// Spreads the indexes evenly so the first point sits at the left edge and the last at the
    /// right edge. For example, with count 5, index 2 gives 60 + 820 × 2 / 4 = 470.
    /// </summary>
    private static double GetX(
        int index,
        int count,
        double left,
        double chartWidth)
    {
        // A single value is centered, which also avoids dividing by count − 1 = 0.
        if (count <= 1)
        {
            return left + chartWidth / 2;
        }

        return left +
               (chartWidth * index / (count - 1.0));
    }

    /// <summary>
    /// Converts a value to a y coordinate where zero is at the bottom edge (top + chartHeight) and
    /// maximum is at the top. For example, 100 against maximum 172.5 gives 35 + 180 × (1 − 0.5797)
    /// ≈ 110.65. Values outside 0..maximum are clamped to the edges.
    /// </summary>
    private static double ValueToY(
        double value,
        double maximum,
        double top,
        double chartHeight)
    {
        double relative =
            Math.Clamp(
                value / maximum,
                0,
                1);

        return top +
               chartHeight * (1 - relative);
    }

    /// <summary>
    /// SVG coordinates need '.' as the decimal point whatever the current culture, and the "0.##"
    /// format keeps at most two decimals, so 110.652 becomes "110.65" and 470 stays "470".
    /// </summary>
    private static string ToSvg(double value)
    {
        return value.ToString(
            "0.##",
            CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Appends one tile. Both label and value are encoded. cssClass is appended after "value", so
    /// an empty default leaves only the base style and a name such as "critical" colors the value.
    /// </summary>
    private static void AddMetric(
        StringBuilder html,
        string label,
        string value,
        string cssClass = "")
    {
        html.AppendLine("<div class=\"metric\">");

        html.AppendLine(
            $"<div class=\"label\">{Encode(label)}</div>");

        html.AppendLine(
            $"<div class=\"value {cssClass}\">" +
            $"{Encode(value)}</div>");

        html.AppendLine("</div>");
    }

    /// <summary>
    /// Reads a PNG from the Assets folder next to the application and returns it as a data URI, so
    /// the report carries its logo inside the file. A missing file returns an empty string.
    /// </summary>
    private static string GetLogoDataUri()
    {
        try
        {
            string logoPath =
                Path.Combine(
                    AppContext.BaseDirectory,
                    "Assets",
                    "JallaDex-logo.png");

            if (!File.Exists(logoPath))
            {
                return string.Empty;
            }

            byte[] bytes =
                File.ReadAllBytes(logoPath);

            string base64 =
                Convert.ToBase64String(bytes);

            return "data:image/png;base64," + base64;
        }
        catch
        {
            // Any read or conversion error also returns an empty string, so a logo problem never
            // stops report generation.
            return string.Empty;
        }
    }

    /// <summary>
    /// Null becomes an empty string. Characters such as &lt;, &gt;, &amp; and quotes are escaped,
    /// so run data cannot alter the surrounding markup or attribute values.
    /// </summary>
    private static string Encode(string? value)
    {
        return WebUtility.HtmlEncode(
            value ?? "");
    }

    /// <summary>
    /// Examples: 1 h 5 min 3 s gives "1 h 5 min 3 sec", and 26 hours stays "26 h …" because
    /// TotalHours is truncated rather than wrapped into days. 90 s gives "1 min 30 sec", and 42.6 s
    /// gives "43 sec" because F0 rounds. A zero or negative duration falls through to the seconds
    /// form.
    /// </summary>
    private static string FormatDuration(
        TimeSpan duration)
    {
        if (duration.TotalHours >= 1)
        {
            return
                $"{(int)duration.TotalHours} h " +
                $"{duration.Minutes} min " +
                $"{duration.Seconds} sec";
        }

        if (duration.TotalMinutes >= 1)
        {
            return
                $"{(int)duration.TotalMinutes} min " +
                $"{duration.Seconds} sec";
        }

        return
            $"{duration.TotalSeconds:F0} sec";
    }

    /// <summary>
    /// Replaces every character the platform forbids in file names with '_'. If the result is empty
    /// or only whitespace, "Report" is used instead, so the file name never starts with an empty
    /// profile part.
    /// </summary>
    private static string MakeSafeFileName(
        string value)
    {
        foreach (char c in
            Path.GetInvalidFileNameChars())
        {
            value = value.Replace(c, '_');
        }

        return
            string.IsNullOrWhiteSpace(value)
                ? "Report"
                : value;
    }
}
