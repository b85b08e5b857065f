namespace VelnoNix.Diagnostics;

/// <summary>
/// Stores one completed iPerf test result for UI display and diagnostics logging.
/// This keeps the measured throughput and raw iPerf output together.
/// </summary>
public class IperfResult
{
    public string TestType { get; set; } = "";

    public string Server { get; set; } = "";

    public int Port { get; set; }

    public int DurationSeconds { get; set; }

    /// <summary>
    /// This is the iPerf summary figure, which is not necessarily the mean of Samples.
    /// </summary>
    public double AverageMbps { get; set; }

    public bool Success { get; set; }

    /// <summary>
    /// Holds the exit code from the iPerf run; Success is stored separately and is not derived from
    /// it here.
    /// </summary>
    public int ExitCode { get; set; }

    public string ErrorMessage { get; set; } = "";

    public List<IperfSample> Samples { get; set; } = new();

    public List<string> RawOutput { get; set; } = new();
}
