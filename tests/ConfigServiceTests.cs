/*
 * Loads the real appsettings.json copied beside the test binaries and checks the shipped values
 * that the other tests rely on.
 */
using VelnoNix;

namespace VelnoNix.Tests;

public class ConfigServiceTests
{
    [Fact]
    public void Load_ReadsTheShippedSettings()
    {
        Configuration config = ConfigService.Load();

        Assert.Equal(1433, config.Sql.Port);
        Assert.Equal(5201, config.Iperf.Port);
        Assert.True(config.Iperf.ParallelStreams > 0);
        Assert.False(string.IsNullOrWhiteSpace(config.Iperf.Server));

        // The vendor target carries the name the window shows its internet result under.
        Assert.Contains(config.InternetTargets, target => target.Name == "ZalteTra" && target.Host == "diag.vendor.example");
        Assert.NotEmpty(config.DnsResolvers);

        // Quick must keep an iPerf interval of 0, and at least one other profile must have a
        // positive one.
        var quick = Assert.Single(config.Profiles, profile => profile.Name == "Quick");
        Assert.Equal(0, quick.IperfIntervalSeconds);
        Assert.Contains(config.Profiles, profile => profile.IperfIntervalSeconds > 0);
    }
}
