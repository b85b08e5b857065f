using VelnoNix.Diagnostics;

namespace VelnoNix.Engine;

/// <summary>
/// Represents one classified network problem for the Quality Results page.
/// Multiple diagnostic findings can share a machine-readable kind while retaining their current severity.
/// </summary>
public class Incident
{
    /// <summary>
    /// Defaults to local time at construction; IncidentManager overwrites it when the incident is
    /// added.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.Now;

    public string Source { get; set; } = "";

    public string Title { get; set; } = "";

    public string Message { get; set; } = "";

    public IncidentSeverity Severity { get; set; }

    public double? NumericValue { get; set; }

    public string Unit { get; set; } = "";

    /// <summary>
    /// Deduplication and recovery match on this key by exact, case-sensitive comparison.
    /// </summary>
    public string Key { get; set; } = "";

    /// <summary>
    /// An open incident keeps this false; recovery sets it true on the original incident and also
    /// on the separate recovery entry.
    /// </summary>
    public bool IsRecovered { get; set; }

    public DateTime? RecoveredAt { get; set; }
}
