using VelnoNix.Diagnostics;

namespace VelnoNix.Engine;

/// <summary>
/// Stores one upload and one download run from a run sequence.
/// Keeping the pair together preserves the order in which both throughput tests happened.
/// </summary>
public sealed class IperfRunResult
{
    /// <summary>
    /// Gets or sets the one-based position of this run in the sequence of runs.
    /// </summary>
    public int SequenceNumber { get; set; }

    /// <summary>
    /// Gets or sets the total number of iPerf run sequences planned by the active profile.
    /// </summary>
    public int PlannedRunCount { get; set; }

    public DateTime StartedAt { get; set; }

    public DateTime FinishedAt { get; set; }

    /// <summary>
    /// May be null when the upload did not run, and Success then reports false.
    /// </summary>
    public IperfResult? UploadResult { get; set; }

    /// <summary>
    /// May be null when the download did not run, and Success then reports false.
    /// </summary>
    public IperfResult? DownloadResult { get; set; }

    /// <summary>
    /// Gets whether both directions completed for this pair.
    /// </summary>
    public bool Success => (UploadResult?.Success ?? false) &&
                         (DownloadResult?.Success ?? false);

    /// <summary>
    /// Gets the elapsed time between the start of the upload and finish of the download in this pair.
    /// </summary>
    public TimeSpan Duration => FinishedAt > StartedAt ? FinishedAt - StartedAt : TimeSpan.Zero;
}
