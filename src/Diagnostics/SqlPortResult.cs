namespace VelnoNix.Diagnostics;

/// <summary>
/// One SQL endpoint check: a DNS lookup of the host followed by a TCP connect to the port.
/// </summary>
public class SqlPortResult
{
    public string Host { get; set; } = "";

    public int Port { get; set; }

    public bool Success { get; set; }

    /// <summary>
    /// Stays empty when the lookup failed.
    /// </summary>
    public string ResolvedIp { get; set; } = "";

    public long DnsResolutionTimeMs { get; set; }

    public long TcpConnectTimeMs { get; set; }

    public string Error { get; set; } = "";
}
