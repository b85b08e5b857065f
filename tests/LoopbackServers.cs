using System.Diagnostics;

namespace VelnoNix.Tests;

/// <summary>
/// The servers the diagnostics talk to, on loopback: Debian's dnsmasq on 127.0.0.1 port 53 with no
/// upstream (it answers KnownHost with KnownAddress and refuses every other name), and iperf3 -s on
/// a free port. Both are stopped when the collection's tests are done.
/// </summary>
public sealed class LoopbackServers : IDisposable
{
    public const string DnsAddress = "127.0.0.1";

    public const string KnownHost = "resolver-test.example";

    public const string KnownAddress = "127.0.0.9";

    public const string IperfAddress = "127.0.0.1";

    private readonly string _dnsmasqPidFile = Path.Combine(Path.GetTempPath(), $"dnsmasq-{Guid.NewGuid():N}.pid");

    private readonly Process _iperfServer;

    public LoopbackServers()
    {
        // dnsmasq forks into the background once its socket is bound, so its exit means it listens.
        using Process dnsmasq = Process.Start(
            "/usr/sbin/dnsmasq",
            [
                "--conf-file=/dev/null", "--no-resolv", "--no-hosts", "--bind-interfaces",
                "--listen-address=" + DnsAddress, "--port=53", "--pid-file=" + _dnsmasqPidFile,
                $"--host-record={KnownHost},{KnownAddress}"
            ]);
        dnsmasq.WaitForExit();

        if (dnsmasq.ExitCode != 0)
        {
            throw new InvalidOperationException($"dnsmasq did not start (exit code {dnsmasq.ExitCode}).");
        }

        IperfPort = TestSupport.FreeTcpPort();
        _iperfServer = Process.Start(new ProcessStartInfo(
            "/usr/bin/iperf3",
            ["-s", "-B", IperfAddress, "-p", IperfPort.ToString(), "--forceflush"])
        {
            RedirectStandardOutput = true
        })!;

        while (_iperfServer.StandardOutput.ReadLine() is string line && !line.Contains("Server listening"))
        {
        }
    }

    public int IperfPort { get; }

    /// <summary>
    /// The shipped settings with every server, target and resolver pointed at loopback.
    /// </summary>
    public Configuration LoopbackConfiguration(int sqlPort)
    {
        Configuration config = ConfigService.Load();
        config.Iperf.Server = IperfAddress;
        config.Iperf.Port = IperfPort;
        config.Iperf.ParallelStreams = 2;
        config.Sql.Server = "127.0.0.1";
        config.Sql.Port = sqlPort;
        config.InternetTargets = [new() { Name = "ZalteTra", Host = "localhost" }, new() { Name = "Loopback", Host = "127.0.0.2" }];
        config.DnsResolvers = [new() { Name = "Loopback", Address = DnsAddress }];
        return config;
    }

    public void Dispose()
    {
        _iperfServer.Kill();
        _iperfServer.Dispose();
        Process.GetProcessById(int.Parse(File.ReadAllText(_dnsmasqPidFile).Trim())).Kill();
        File.Delete(_dnsmasqPidFile);
    }
}

[CollectionDefinition("loopback servers")]
public class LoopbackServersCollection : ICollectionFixture<LoopbackServers>
{
}
