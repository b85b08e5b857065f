using System.Net;
using System.Net.NetworkInformation;
using System.Text;

namespace VelnoNix.Diagnostics;

/// <summary>
/// Native traceroute implementation using ICMP with increasing TTL.
/// Does not depend on the Windows TRACERT binary.
/// </summary>
public class TracerouteService
{
    /// <summary>
    /// Performs a traceroute to the target host.
    /// </summary>
    /// <param name="host">Target hostname or IP address.</param>
    /// <param name="maxHops">Maximum number of hops (default 30).</param>
    /// <param name="timeoutMs">Timeout per hop in milliseconds (default 2000).</param>
    /// <param name="hopCallback">Optional callback invoked for each hop as it is received.</param>
    /// <param name="cancellationToken">Optional cancellation token.</param>
    /// <returns>Traceroute result with hop-by-hop data.</returns>
    public async Task<TracerouteResult> RunAsync(
        string host,
        int maxHops = 30,
        int timeoutMs = 2000,
        Action<TracerouteHop>? hopCallback = null,
        CancellationToken cancellationToken = default)
    {
        TracerouteResult result = new()
        {
            Host = host
        };

        try
        {
            IPAddress[] addresses = await Dns.GetHostAddressesAsync(host, cancellationToken);
            if (addresses.Length == 0)
            {
                result.Error = "DNS resolution returned no addresses.";
                return result;
            }

            // Only the first resolved address is probed, so a host with several addresses is
            // traced along one path.
            IPAddress targetAddress = addresses[0];
            byte[] buffer = Encoding.ASCII.GetBytes("Northwind Probe Traceroute");

            using Ping ping = new();

            for (int ttl = 1; ttl <= maxHops; ttl++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The second argument sets DontFragment, so each probe travels unfragmented and
                // expires after ttl routers; the router where it expires answers with TtlExpired
                // and reveals its address.
                PingOptions options = new(ttl, true);
                PingReply reply = await ping.SendPingAsync(targetAddress, timeoutMs, buffer, options);

                // TtlExpired counts as a successful hop because intermediate routers only ever
                // reply that way; timeouts and other statuses record zero time.
                TracerouteHop hop = new()
                {
                    HopNumber = ttl,
                    Address = reply.Address?.ToString() ?? "*",
                    RoundtripTimeMs = reply.Status == IPStatus.Success || reply.Status == IPStatus.TtlExpired ? reply.RoundtripTime : 0,
                    Success = reply.Status == IPStatus.Success || reply.Status == IPStatus.TtlExpired,
                    Status = reply.Status.ToString()
                };

                result.Hops.Add(hop);
                result.TotalHops = result.Hops.Count;

                hopCallback?.Invoke(hop);

                // Only an echo reply from the target itself ends the trace; a hop answering
                // TtlExpired keeps the loop going.
                if (reply.Status == IPStatus.Success)
                {
                    result.Success = true;
                    break;
                }

                await Task.Delay(100, cancellationToken); // brief gap between probes
            }

            // An error already set is left unchanged; otherwise, exhausting maxHops without
            // reaching the target is reported as failure.
            if (!result.Success && string.IsNullOrWhiteSpace(result.Error))
            {
                result.Error = "Target was not reached within the maximum hop count.";
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Error = ex.Message;
        }

        return result;
    }
}
