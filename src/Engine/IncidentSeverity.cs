/*
 * Defines the severity levels a diagnostics incident can carry, ranked from informational to
 * critical, plus a recovered state.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Text.Json;
using VelnoNix.Diagnostics;

namespace VelnoNix.Engine;

/// <summary>
/// Severity classification for diagnostics incidents.
/// </summary>
public enum IncidentSeverity
{
    /// <summary>
    /// Declared first, so it has the implicit value 0 and is the enum's default.
    /// </summary>
    Info,
    Warning,
    Critical,
    Recovered
}
