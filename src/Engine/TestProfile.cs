namespace VelnoNix.Engine;

/// <summary>
/// Defines a named diagnostics configuration.
/// A profile stores timing values and feature flags, while the diagnostics engine executes the actual tests.
/// </summary>
public class TestProfile
{
    public string Name { get; set; } = "";

    public string Description { get; set; } = "";

    /// <summary>
    /// Zero is the default; how the engine treats zero or negative timing values is decided outside
    /// this class.
    /// </summary>
    public int TotalDurationSeconds { get; set; }

    public int PingIntervalSeconds { get; set; }

    public int SqlCheckIntervalSeconds { get; set; }

    public int IperfDurationSeconds { get; set; }

    public int IperfIntervalSeconds { get; set; }

    /// <summary>
    /// All test flags default to true, so a new profile runs every test unless a flag is turned
    /// off.
    /// </summary>
    public bool RunInternetQuality { get; set; } = true;

    public bool RunSqlPortTest { get; set; } = true;

    public bool RunIperf { get; set; } = true;

    public bool RunTraceroute { get; set; } = true;

    /// <summary>
    /// Returns the name so that a profile shown in a list control displays its name.
    /// </summary>
    public override string ToString()
    {
        return Name;
    }
}
