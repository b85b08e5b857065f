namespace VelnoNix.Diagnostics;

/// <summary>
/// Hop-by-hop result of one traceroute; Success means the target itself answered.
/// </summary>
public class TracerouteResult
{
    public string Host { get; set; } = "";

    public bool Success { get; set; }

    public string Error { get; set; } = "";

    public int TotalHops { get; set; }

    public List<TracerouteHop> Hops { get; set; } = new();
}
