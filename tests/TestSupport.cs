using System.Net;
using System.Net.Sockets;
using VelnoNix.Engine;
using VelnoNix.Reports;

namespace VelnoNix.Tests;

/// <summary>
/// Helpers shared by the tests.
/// </summary>
internal static class TestSupport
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

    /// <summary>
    /// Writes the report as the window does, into a folder of its own, and returns its HTML.
    /// </summary>
    public static string GenerateReport(DiagnosticsRunResult result)
    {
        string folder = Path.Combine(Path.GetTempPath(), "velnonix-tests-" + Guid.NewGuid().ToString("N"));

        try
        {
            string path = new HtmlReportService().Generate(result, folder);
            Assert.StartsWith($"DorbeTo_Toolkit_{result.ProfileName}_", Path.GetFileName(path));
            return File.ReadAllText(path);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
