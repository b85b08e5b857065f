namespace VelnoNix.Diagnostics;

/// <summary>
/// Computer, user and network details collected at the start of a run.
/// </summary>
public class SystemInfoResult
{
    public string TestId { get; set; } = "";

    public DateTime CollectedAt { get; set; }

    public string ComputerName { get; set; } = "";

    /// <summary>
    /// DOMAIN\user.
    /// </summary>
    public string FullUserName { get; set; } = "";

    public bool IsAdministrator { get; set; }

    public string OperatingSystem { get; set; } = "";

    public string OperatingSystemVersion { get; set; } = "";

    public string OperatingSystemArchitecture { get; set; } = "";

    public string ProcessArchitecture { get; set; } = "";

    public string ProcessorName { get; set; } = "";

    public int ProcessorCount { get; set; }

    public long TotalPhysicalMemoryBytes { get; set; }

    public double TotalPhysicalMemoryGb => TotalPhysicalMemoryBytes / 1024.0 / 1024.0 / 1024.0;

    public DateTime BootTime { get; set; }

    public string UptimeText { get; set; } = "";

    public string TimeZoneDisplayName { get; set; } = "";

    public string CurrentCulture { get; set; } = "";

    public string AppVersion { get; set; } = "";

    /// <summary>
    /// The active adapter with a gateway, or null when none has one.
    /// </summary>
    public NetworkAdapterInfo? PrimaryNetworkAdapter { get; set; }

    /// <summary>
    /// Adapters that are up, loopback aside.
    /// </summary>
    public List<NetworkAdapterInfo> NetworkAdapters { get; set; } = new();
}
