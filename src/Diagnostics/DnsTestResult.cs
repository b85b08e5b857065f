using System.Buffers.Binary;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace VelnoNix.Diagnostics;

/// <summary>
/// Stores one DNS resolution measurement.
/// A result can represent either Windows' configured DNS path or a direct query to a named resolver.
/// </summary>
public sealed class DnsTestResult
{
    /// <summary>
    /// Holds "System DNS" or "Direct resolver"; DnsRunner compares against the former to choose its
    /// log format.
    /// </summary>
    public string TestType { get; set; } = string.Empty;

    public string ResolverName { get; set; } = string.Empty;

    public string ResolverAddress { get; set; } = string.Empty;

    public string Host { get; set; } = string.Empty;

    public bool Success { get; set; }

    /// <summary>
    /// Stays 0 when the host was rejected before any query was sent.
    /// </summary>
    public long ResolutionTimeMs { get; set; }

    public List<string> ResolvedAddresses { get; set; } = [];

    /// <summary>
    /// Stays empty when the input was rejected before any query was sent.
    /// </summary>
    public string ResponseCode { get; set; } = string.Empty;

    public string Error { get; set; } = string.Empty;

    /// <summary>
    /// Shows "-" for an empty list so log columns are never blank.
    /// </summary>
    public string ResolvedAddressesText =>
        ResolvedAddresses.Count == 0
            ? "-"
            : string.Join(", ", ResolvedAddresses);
}
