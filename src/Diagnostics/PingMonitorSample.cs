namespace VelnoNix.Diagnostics;

/// <summary>
/// One check of the continuous ping monitor; a failed check keeps RoundtripTimeMs at 0.
/// </summary>
public class PingMonitorSample
{
    public DateTime Timestamp { get; set; }

    public bool Success { get; set; }

    public string Status { get; set; } = "";

    public long RoundtripTimeMs { get; set; }
}
