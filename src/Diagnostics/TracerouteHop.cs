namespace VelnoNix.Diagnostics;

/// <summary>
/// One probe of a traceroute; Address is "*" when nothing answered.
/// </summary>
public class TracerouteHop
{
    public int HopNumber { get; set; }

    public string Address { get; set; } = "";

    public long RoundtripTimeMs { get; set; }

    public bool Success { get; set; }

    public string Status { get; set; } = "";
}
