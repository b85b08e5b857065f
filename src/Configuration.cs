using VelnoNix.Engine;

namespace VelnoNix;

/// <summary>
/// Settings read from appsettings.json: the SQL endpoint, the iPerf server and the test profiles.
/// The window writes the edited SQL host and port back into Sql before a run.
/// </summary>
public class Configuration
{
    public SqlSettings Sql { get; set; } = new();

    public IperfSettings Iperf { get; set; } = new();

    public List<TestProfile> Profiles { get; set; } = new();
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
