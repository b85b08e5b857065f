using System.Net.NetworkInformation;

namespace VelnoNix.Diagnostics;

/// <summary>
/// Sends a fixed number of echo requests to one host and summarises the replies.
/// </summary>
public class PingService
{
    private const int TimeoutMs = 1000;

    private const int GapMs = 200;

    /// <summary>
    /// A request that fails or throws (for example an unresolvable name) counts as lost. Success
    /// means at least one reply came back, so a successful result can still carry packet loss.
    /// </summary>
    public async Task<PingResult> RunAsync(
        string host,
        int count,
        Action<string>? logCallback = null)
    {
        var result = new PingResult
        {
            Target = host,
            SentPackets = count
        };

        using var ping = new Ping();

        for (int i = 1; i <= count; i++)
        {
            try
            {
                PingReply reply = await ping.SendPingAsync(host, TimeoutMs);

                if (reply.Status == IPStatus.Success)
                {
                    result.SuccessfulPings.Add(reply.RoundtripTime);
                    logCallback?.Invoke($"Reply {i}/{count} from {reply.Address}: {reply.RoundtripTime} ms");
                }
                else
                {
                    logCallback?.Invoke($"Request {i}/{count} lost: {reply.Status}");
                }
            }
            catch (Exception ex)
            {
                logCallback?.Invoke($"Request {i}/{count} lost: {ex.InnerException?.Message ?? ex.Message}");
            }

            if (i < count)
            {
                await Task.Delay(GapMs);
            }
        }

        result.ReceivedPackets = result.SuccessfulPings.Count;
        result.LostPackets = count - result.ReceivedPackets;
        result.PacketLoss = count > 0 ? result.LostPackets / (double)count * 100.0 : 0;
        result.Success = result.ReceivedPackets > 0;

        if (result.Success)
        {
            result.AveragePing = result.SuccessfulPings.Average();
            result.MinimumPing = result.SuccessfulPings.Min();
            result.MaximumPing = result.SuccessfulPings.Max();
            // Jitter is the mean difference between consecutive replies.
            result.Jitter = result.SuccessfulPings.Count > 1
                ? result.SuccessfulPings.Zip(result.SuccessfulPings.Skip(1), (a, b) => Math.Abs(b - a)).Average()
                : 0;
        }

        return result;
    }
}
