namespace VelnoNix.Diagnostics;

/// <summary>
/// Stores the result of a simple internet availability test for one external target.
/// This keeps the target identity, ping measurements, and availability status together.
/// </summary>
public class InternetTargetResult
{
    public string Name { get; set; } = "";

    public string Host { get; set; } = "";

    public bool Success { get; set; }

    /// <summary>
    /// These values are copied as PingService reports them and are not checked against Success
    /// here.
    /// </summary>
    public double AveragePing { get; set; }

    public double PacketLoss { get; set; }

    public double Jitter { get; set; }

    public string StatusText { get; set; } = "";

    /// <summary>
    /// Never set by InternetQualityService, so it stays empty unless other code fills it.
    /// </summary>
    public string Recommendation { get; set; } = "";
}
