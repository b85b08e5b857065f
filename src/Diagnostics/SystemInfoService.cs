/*
 * Builds one SystemInfoResult snapshot per Collect call from runtime, environment and
 * network-interface APIs. Machine, user, OS, processor, memory and time details are filled first.
 * Then every interface that is up and not loopback becomes a NetworkAdapterInfo, and the first of
 * these with a gateway is marked primary.
 */
using System.Globalization;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace VelnoNix.Diagnostics;

/// <summary>
/// Collects computer, user and adapter details through .NET's own APIs only.
/// </summary>
public class SystemInfoService
{
    public SystemInfoResult Collect()
    {
        DateTime now = DateTime.Now;
        // TickCount64 counts milliseconds since the system started. 90,061,000 ms gives the uptime
        // text 1 d 1 h 1 min, and subtracting it from now gives BootTime.
        TimeSpan uptime = TimeSpan.FromMilliseconds(Environment.TickCount64);

        // TestId is a new GUID on each call. TotalPhysicalMemoryBytes comes from the garbage
        // collector's available-memory figure, which reflects any memory limit applied to the
        // process.
        var result = new SystemInfoResult
        {
            TestId = Guid.NewGuid().ToString(),
            CollectedAt = now,
            ComputerName = Environment.MachineName,
            FullUserName = $"{Environment.UserDomainName}\\{Environment.UserName}",
            IsAdministrator = Environment.IsPrivilegedProcess,
            OperatingSystem = RuntimeInformation.OSDescription,
            OperatingSystemVersion = Environment.OSVersion.VersionString,
            OperatingSystemArchitecture = RuntimeInformation.OSArchitecture.ToString(),
            ProcessArchitecture = RuntimeInformation.ProcessArchitecture.ToString(),
            // Windows sets this variable; elsewhere the name is not available.
            ProcessorName = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "Not available",
            ProcessorCount = Environment.ProcessorCount,
            TotalPhysicalMemoryBytes = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes,
            BootTime = now - uptime,
            UptimeText = $"{uptime.Days} d {uptime.Hours} h {uptime.Minutes} min",
            TimeZoneDisplayName = TimeZoneInfo.Local.DisplayName,
            CurrentCulture = CultureInfo.CurrentCulture.DisplayName,
            AppVersion = typeof(SystemInfoService).Assembly.GetName().Version?.ToString() ?? ""
        };

        foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Adapters that are down, and loopback interfaces, are left out of both
            // NetworkAdapters and the primary choice.
            if (networkInterface.OperationalStatus != OperationalStatus.Up
                || networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback)
            {
                continue;
            }

            IPInterfaceProperties properties = networkInterface.GetIPProperties();

            // Only IPv4 unicast addresses are kept, while gateways, DNS servers and DHCP servers
            // keep every address family. The MAC is PhysicalAddress's hex form without separators,
            // and Speed is passed through as reported.
            var adapter = new NetworkAdapterInfo
            {
                Name = networkInterface.Name,
                Description = networkInterface.Description,
                InterfaceType = networkInterface.NetworkInterfaceType.ToString(),
                OperationalStatus = networkInterface.OperationalStatus.ToString(),
                IPv4Addresses = properties.UnicastAddresses
                    .Where(item => item.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(item => item.Address.ToString())
                    .ToList(),
                Gateways = properties.GatewayAddresses.Select(item => item.Address.ToString()).ToList(),
                DnsServers = properties.DnsAddresses.Select(item => item.ToString()).ToList(),
                DhcpServers = properties.DhcpServerAddresses.Select(item => item.ToString()).ToList(),
                MacAddress = networkInterface.GetPhysicalAddress().ToString(),
                SpeedBitsPerSecond = networkInterface.Speed
            };

            adapter.UsesDhcp = adapter.DhcpServers.Count > 0;
            result.NetworkAdapters.Add(adapter);
        }

        // The first gateway-bearing adapter, in the order the OS lists interfaces, is chosen. It
        // is the same object as its list entry, so IsPrimary also shows in NetworkAdapters.
        result.PrimaryNetworkAdapter = result.NetworkAdapters.FirstOrDefault(item => item.Gateways.Count > 0);

        if (result.PrimaryNetworkAdapter is not null)
        {
            result.PrimaryNetworkAdapter.IsPrimary = true;
        }

        return result;
    }
}
