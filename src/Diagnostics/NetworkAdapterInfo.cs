namespace VelnoNix.Diagnostics;

/// <summary>
/// One active network adapter as shown in the window and the report.
/// </summary>
public class NetworkAdapterInfo
{
    public string Name { get; set; } = "";

    public string Description { get; set; } = "";

    public string InterfaceType { get; set; } = "";

    public string OperationalStatus { get; set; } = "";

    public List<string> IPv4Addresses { get; set; } = new();

    public List<string> Gateways { get; set; } = new();

    public List<string> DnsServers { get; set; } = new();

    public List<string> DhcpServers { get; set; } = new();

    /// <summary>
    /// True when a DHCP server is known for the adapter.
    /// </summary>
    public bool UsesDhcp { get; set; }

    public string MacAddress { get; set; } = "";

    /// <summary>
    /// 0 or less when the adapter does not report its speed.
    /// </summary>
    public long SpeedBitsPerSecond { get; set; }

    public double SpeedMbps => SpeedBitsPerSecond / 1_000_000.0;

    /// <summary>
    /// Set on the adapter chosen as SystemInfoResult.PrimaryNetworkAdapter.
    /// </summary>
    public bool IsPrimary { get; set; }
}
