using VelnoNix.Engine;

namespace VelnoNix;

/// <summary>
/// Settings read from appsettings.json: the SQL endpoint, the iPerf server, the internet targets,
/// the DNS resolvers and the test profiles. The window writes the edited SQL host and port back
/// into Sql before a run.
/// </summary>
public class Configuration
{
    public SqlSettings Sql { get; set; } = new();

    public IperfSettings Iperf { get; set; } = new();

    /// <summary>
    /// Pinged by the internet quality test. Mixing a name with IP literals lets a failure of only
    /// the named target point toward DNS rather than reachability.
    /// </summary>
    public List<InternetTargetSettings> InternetTargets { get; set; } = new();

    /// <summary>
    /// Queried directly on UDP port 53 by the DNS diagnostics.
    /// </summary>
    public List<DnsResolverSettings> DnsResolvers { get; set; } = new();

    public List<TestProfile> Profiles { get; set; } = new();
}

public class InternetTargetSettings
{
    public string Name { get; set; } = "";

    public string Host { get; set; } = "";
}

public class DnsResolverSettings
{
    public string Name { get; set; } = "";

    public string Address { get; set; } = "";
}

public class SqlSettings
{
    public string Server { get; set; } = "";

    public int Port { get; set; }
}

public class IperfSettings
{
    public string Server { get; set; } = "";

    public int Port { get; set; }

    public int ParallelStreams { get; set; }
}
