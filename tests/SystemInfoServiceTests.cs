/*
 * Collects system information on the machine running the tests and compares it with what
 * Environment reports, then checks the rules for network adapters.
 */
using VelnoNix.Diagnostics;

namespace VelnoNix.Tests;

public class SystemInfoServiceTests
{
    [Fact]
    public void Collect_DescribesThisMachine()
    {
        SystemInfoResult info = new SystemInfoService().Collect();

        Assert.Equal(Environment.MachineName, info.ComputerName);
        // Only the end is compared, so text before the user name is allowed.
        Assert.EndsWith(Environment.UserName, info.FullUserName);
        Assert.Equal(Environment.ProcessorCount, info.ProcessorCount);
        Assert.True(info.TotalPhysicalMemoryBytes > 0);
        Assert.True(info.BootTime < info.CollectedAt);
        Assert.False(string.IsNullOrWhiteSpace(info.TestId));

        // Loopback is left out; the primary adapter, where there is one, is the one with a gateway.
        Assert.DoesNotContain(info.NetworkAdapters, adapter => adapter.InterfaceType == "Loopback");
        // Guarded because a machine may have no adapter with a gateway, and then no primary.
        if (info.PrimaryNetworkAdapter is not null)
        {
            Assert.True(info.PrimaryNetworkAdapter.IsPrimary);
            Assert.NotEmpty(info.PrimaryNetworkAdapter.Gateways);
            Assert.Single(info.NetworkAdapters, adapter => adapter.IsPrimary);
        }
    }
}
