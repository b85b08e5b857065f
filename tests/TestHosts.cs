using System.Net;
using System.Net.Sockets;

namespace VelnoNix.Tests;

/// <summary>
/// Loopback helpers shared by the tests.
/// </summary>
internal static class TestHosts
{
    /// <summary>
    /// A loopback TCP port that nothing listens on.
    /// </summary>
    public static int FreeTcpPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
