using System.Diagnostics;

namespace VelnoNix.Tests;

/// <summary>
/// Runs Debian's dnsmasq on 127.0.0.1 port 53 with no upstream servers: it answers KnownHost with
/// KnownAddress and refuses every other name. Stopped when the collection's tests are done.
/// </summary>
public sealed class DnsmasqFixture : IDisposable
{
    public const string Address = "127.0.0.1";

    public const string KnownHost = "resolver-test.example";

    public const string KnownAddress = "127.0.0.9";

    private readonly string _pidFile = Path.Combine(Path.GetTempPath(), $"dnsmasq-{Guid.NewGuid():N}.pid");

    public DnsmasqFixture()
    {
        // dnsmasq forks into the background once its socket is bound, so its exit means it listens.
        using Process process = Process.Start(
            "/usr/sbin/dnsmasq",
            [
                "--conf-file=/dev/null", "--no-resolv", "--no-hosts", "--bind-interfaces",
                "--listen-address=" + Address, "--port=53", "--pid-file=" + _pidFile,
                $"--host-record={KnownHost},{KnownAddress}"
            ]);
        process.WaitForExit();

        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"dnsmasq did not start (exit code {process.ExitCode}).");
        }
    }

    public void Dispose()
    {
        Process.GetProcessById(int.Parse(File.ReadAllText(_pidFile).Trim())).Kill();
        File.Delete(_pidFile);
    }
}

[CollectionDefinition("dnsmasq")]
public class DnsmasqCollection : ICollectionFixture<DnsmasqFixture>
{
}
