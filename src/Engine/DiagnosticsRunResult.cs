namespace VelnoNix.Engine
{
    /// <summary>
    /// Stores the complete output from one diagnostics run.
    /// This object should contain raw measured results, while visual filtering and scoring remain outside this class.
    /// </summary>
    public class DiagnosticsRunResult
    {
        /// <summary>
        /// Gets or sets the selected profile name under which this run was executed.
        /// </summary>
        public string ProfileName { get; set; } = "";

        /// <summary>
        /// Gets or sets the date and time when the diagnostics run started.
        /// </summary>
        public DateTime StartedAt { get; set; }

        /// <summary>
        /// Gets or sets the date and time when the diagnostics run finished.
        /// </summary>
        public DateTime FinishedAt { get; set; }

        /// <summary>
        /// Gets or sets whether the diagnostics run was cancelled before all enabled tests completed.
        /// </summary>
        public bool WasCancelled { get; set; }

        /// <summary>
        /// Gets or sets whether SQL Server port testing was enabled for this run.
        /// </summary>
        public bool SqlTestEnabled { get; set; }

        /// <summary>
        /// Gets or sets the SQL Server port tested by SQL monitoring.
        /// </summary>
        public int SqlPort { get; set; }

        /// <summary>
        /// Gets or sets the target host used for SQL port testing.
        /// </summary>
        public string SqlHost { get; set; } = "";

        /// <summary>
        /// Gets the internet availability results collected during this run.
        /// </summary>
        public List<VelnoNix.Diagnostics.InternetTargetResult> InternetResults { get; set; } = new();

        /// <summary>
        /// Gets the DNS resolution results collected during this run.
        /// </summary>
        public List<VelnoNix.Diagnostics.DnsTestResult> DnsResults { get; set; } = new();

        /// <summary>
        /// Gets or sets the local machine information collected during this run.
        /// </summary>
        public VelnoNix.Diagnostics.SystemInfoResult? SystemInfo { get; set; }

        /// <summary>
        /// Gets the Ping monitoring summary collected during the main monitoring interval.
        /// </summary>
        public VelnoNix.Diagnostics.PingMonitoringResult? PingMonitoring { get; set; }

        /// <summary>
        /// Gets the SQL monitoring summary collected during the monitoring interval.
        /// </summary>
        public VelnoNix.Diagnostics.SqlMonitoringResult? SqlMonitoring { get; set; }

        /// <summary>
        /// Gets or sets the final upload iPerf summary.
        /// </summary>
        public VelnoNix.Diagnostics.IperfResult? UploadResult { get; set; }

        /// <summary>
        /// Gets or sets the final download iPerf summary.
        /// </summary>
        public VelnoNix.Diagnostics.IperfResult? DownloadResult { get; set; }

        /// <summary>
        /// Gets the upload/download throughput sequences stored for this run.
        /// </summary>
        public List<IperfRunResult> IperfRuns { get; set; } = new();

        /// <summary>
        /// Gets the traceroute result to the commercial server.
        /// </summary>
        public VelnoNix.Diagnostics.TracerouteResult? TracerouteResult { get; set; }

        /// <summary>
        /// Gets the classified quality incidents collected during the diagnostics run.
        /// </summary>
        public List<Incident> Incidents { get; set; } = new();

        /// <summary>
        /// Gets the total duration of the diagnostics run.
        /// </summary>
        public TimeSpan Duration => FinishedAt > StartedAt ? FinishedAt - StartedAt : TimeSpan.Zero;
    }
}
