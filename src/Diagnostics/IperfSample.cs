namespace VelnoNix.Diagnostics;

/// <summary>
/// Stores one iPerf measurement point from the real-time test output.
/// This is used mainly for the timeline/graph display and detailed diagnostics analysis.
/// </summary>
public class IperfSample
{
    /// <summary>
    /// The second offset within the test, used for the graph's x-axis.
    /// </summary>
    public int Second { get; set; }

    public double Mbps { get; set; }

    public string RawLine { get; set; } = "";
}
